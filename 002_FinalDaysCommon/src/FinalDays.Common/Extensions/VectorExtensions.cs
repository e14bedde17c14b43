using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Extensions
{
    public static class VectorExtensions
    {
        public static float VectorToAngle(this Vector2 vector)
        {
            return MyMath.VectorToAngle(vector);
        }

        /// <summary>
        /// The vector in the same direction with the given length (zero stays zero).
        /// </summary>
        public static Vector2 Resized(this Vector2 vector, float length)
        {
            float currentLength = vector.Length();
            return currentLength > 0f ? vector * (length / currentLength) : vector;
        }

        /// <summary>
        /// The vector shortened to the given length if it is longer.
        /// </summary>
        public static Vector2 Truncated(this Vector2 vector, float maxLength)
        {
            return vector.LengthSquared() > maxLength * maxLength ? vector.Resized(maxLength) : vector;
        }

        public static Vector2 Normalized(this Vector2 vector)
        {
            return Vector2.Normalize(vector);
        }
    }
}
