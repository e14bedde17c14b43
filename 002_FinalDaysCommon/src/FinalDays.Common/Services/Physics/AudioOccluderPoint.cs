/*
 * Holds a span along a line as start and end fractions clamped to 0..1. Spans are ordered by start
 * and, when starts are equal, by descending end.
 */
using System;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.Physics
{
    internal struct AudioOccluderPoint : IComparable<AudioOccluderPoint>
    {
        public float StartFraction { get; }
        public float EndFraction { get; }
        /// <summary>
        /// Negative when the end fraction is below the start, because the constructor does not
        /// reorder them.
        /// </summary>
        public float Length => EndFraction - StartFraction;

        public AudioOccluderPoint(float startFraction, float endFraction)
        {
            StartFraction = MathHelper.Clamp(startFraction, 0, 1);
            EndFraction = MathHelper.Clamp(endFraction, 0, 1);
        }

        public int CompareTo(AudioOccluderPoint other)
        {
            if (StartFraction < other.StartFraction)
            {
                return -1;
            }

            if (StartFraction > other.StartFraction)
            {
                return 1;
            }

            // Equal starts put the longer span first: (0.2, 0.8) sorts before (0.2, 0.5).
            if (EndFraction > other.EndFraction)
            {
                return -1;
            }

            if (EndFraction < other.EndFraction)
            {
                return 1;
            }

            return 0;
        }
    }
}
