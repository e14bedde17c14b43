using System;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps.Generation
{
    internal static class GenerationExtensions
    {
        /// <summary>
        /// Returns a sample of the standard normal distribution (mean 0, deviation 1), by the Box-Muller transform.
        /// </summary>
        public static double NextGaussian(this Random random)
        {
            double u1 = 1.0 - random.NextDouble();
            double u2 = random.NextDouble();
            return Math.Sqrt(-2.0 * Math.Log(u1)) * Math.Cos(2.0 * Math.PI * u2);
        }

        public static int GetArea(this Rectangle rectangle)
        {
            return rectangle.Width * rectangle.Height;
        }
    }
}
