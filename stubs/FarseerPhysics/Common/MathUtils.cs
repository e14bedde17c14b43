// Replacement for Farseer's MathUtils, written for Final Days from the game's calls: small vector helpers.
using System;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Common
{
    public static class MathUtils
    {
        public static float Clamp(float value, float low, float high) => Math.Max(low, Math.Min(value, high));

        /// <summary>Transforms a local point to world space.</summary>
        public static Vector2 Mul(ref Transform transform, Vector2 v) => transform.Apply(v);

        /// <summary>Transforms a world point to local space.</summary>
        public static Vector2 MulT(ref Transform transform, Vector2 v) => transform.InverseApply(v);

        public static float Cross(Vector2 a, Vector2 b) => a.X * b.Y - a.Y * b.X;

        /// <summary>Cross product of a scalar (z axis) with a vector.</summary>
        public static Vector2 Cross(float s, Vector2 v) => new Vector2(-s * v.Y, s * v.X);

        /// <summary>Cross product of a vector with a scalar (z axis).</summary>
        public static Vector2 Cross(Vector2 v, float s) => new Vector2(s * v.Y, -s * v.X);

        internal static Vector2 SafeNormalize(Vector2 v, Vector2 fallback)
        {
            float length = v.Length();
            return length > Settings.Epsilon ? v / length : fallback;
        }
    }
}
