// Replacement for Farseer's Transform, written for Final Days from the game's calls:
// a position plus a rotation (kept as cosine and sine).
using System;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Common
{
    public struct Transform
    {
        public Vector2 Position;
        public float Cos;
        public float Sin;

        public Transform(Vector2 position, float angle)
        {
            Position = position;
            Cos = MathF.Cos(angle);
            Sin = MathF.Sin(angle);
        }

        public float Angle => MathF.Atan2(Sin, Cos);

        public void Set(Vector2 position, float angle)
        {
            Position = position;
            Cos = MathF.Cos(angle);
            Sin = MathF.Sin(angle);
        }

        /// <summary>Rotates a vector by this transform's rotation only.</summary>
        internal Vector2 Rotate(Vector2 v) => new Vector2(Cos * v.X - Sin * v.Y, Sin * v.X + Cos * v.Y);

        /// <summary>Rotates a vector by the inverse of this transform's rotation.</summary>
        internal Vector2 InverseRotate(Vector2 v) => new Vector2(Cos * v.X + Sin * v.Y, -Sin * v.X + Cos * v.Y);

        internal Vector2 Apply(Vector2 v) => Position + Rotate(v);

        internal Vector2 InverseApply(Vector2 v) => InverseRotate(v - Position);
    }
}
