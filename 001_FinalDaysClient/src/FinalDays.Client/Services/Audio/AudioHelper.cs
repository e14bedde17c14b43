using System;

namespace FinalDays.Client.Services.Audio
{
    internal static class AudioHelper
    {
        public const int MaxLevel = 10;

        /// <summary>
        /// Converts a gain in decibels (0 = unchanged, negative = quieter) to a linear amplitude ratio.
        /// </summary>
        public static float DecibelsToAmplitudeRatio(float decibels)
        {
            return (float)Math.Pow(10d, decibels / 20d);
        }

        /// <summary>
        /// Converts a volume option level (0 to 10) to an amplitude ratio: level 0 is silent, level 10 is full, and
        /// the levels between run evenly in decibels from minDecibels (level 1) up to 0 dB.
        /// </summary>
        public static float LevelToAmplitudeRatio(int level, float minDecibels)
        {
            if (level <= 0)
            {
                return 0f;
            }
            if (level >= MaxLevel)
            {
                return 1f;
            }
            return DecibelsToAmplitudeRatio(minDecibels * (MaxLevel - level) / (MaxLevel - 1));
        }
    }
}
