// Replacement for Farseer's WeldJoint, written for Final Days from the game's calls: holds two bodies
// together at an anchor point and at their starting relative angle.
using System;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics.Joints
{
    public class WeldJoint : Joint
    {
        private Vector2 _rA, _rB;
        private float _angularMass;

        public WeldJoint(Body bodyA, Body bodyB, Vector2 anchorA, Vector2 anchorB, bool useWorldCoordinates = false)
            : base(bodyA, bodyB)
        {
            LocalAnchorA = useWorldCoordinates ? bodyA.GetLocalPoint(anchorA) : anchorA;
            LocalAnchorB = useWorldCoordinates ? bodyB.GetLocalPoint(anchorB) : anchorB;
            ReferenceAngle = bodyB.Rotation - bodyA.Rotation;
        }

        public Vector2 LocalAnchorA { get; set; }

        public Vector2 LocalAnchorB { get; set; }

        public float ReferenceAngle { get; set; }

        public override Vector2 WorldAnchorA => BodyA.GetWorldPoint(LocalAnchorA);

        public override Vector2 WorldAnchorB => BodyB.GetWorldPoint(LocalAnchorB);

        internal override void InitVelocityConstraints(float dt)
        {
            _rA = Arm(BodyA, LocalAnchorA);
            _rB = Arm(BodyB, LocalAnchorB);
            float inverse = BodyA.InvI + BodyB.InvI;
            _angularMass = inverse > 0 ? 1 / inverse : 0;
        }

        internal override void SolveVelocityConstraints(float dt)
        {
            Body a = BodyA, b = BodyB;

            if (_angularMass > 0)
                Apply(a, b, _rA, _rB, Vector2.Zero, -_angularMass * (b.W - a.W));

            Vector2 cdot = b.V + MathUtils.Cross(b.W, _rB) - a.V - MathUtils.Cross(a.W, _rA);
            Apply(a, b, _rA, _rB, -SolvePoint(a, b, _rA, _rB, cdot), 0);
        }

        internal override bool SolvePositionConstraints()
        {
            Body a = BodyA, b = BodyB;

            float angleError = b.A - a.A - ReferenceAngle;
            if (_angularMass > 0)
                Move(a, b, Vector2.Zero, Vector2.Zero, Vector2.Zero,
                    -_angularMass * MathUtils.Clamp(angleError, -Settings.MaxAngularCorrection, Settings.MaxAngularCorrection));

            Vector2 rA = Arm(a, LocalAnchorA), rB = Arm(b, LocalAnchorB);
            Vector2 error = b.C + rB - a.C - rA;
            Move(a, b, rA, rB, -SolvePoint(a, b, rA, rB, error), 0);

            return error.Length() <= Settings.LinearSlop && Math.Abs(angleError) <= Settings.AngularSlop;
        }

        /// <summary>Solves K * impulse = value for the 2x2 point-to-point effective mass K.</summary>
        internal static Vector2 SolvePoint(Body a, Body b, Vector2 rA, Vector2 rB, Vector2 value)
        {
            float mA = a.InvMass, mB = b.InvMass, iA = a.InvI, iB = b.InvI;
            float k11 = mA + mB + iA * rA.Y * rA.Y + iB * rB.Y * rB.Y;
            float k12 = -iA * rA.X * rA.Y - iB * rB.X * rB.Y;
            float k22 = mA + mB + iA * rA.X * rA.X + iB * rB.X * rB.X;
            float determinant = k11 * k22 - k12 * k12;
            if (Math.Abs(determinant) < Settings.Epsilon)
                return Vector2.Zero;
            float inverse = 1 / determinant;
            return new Vector2(inverse * (k22 * value.X - k12 * value.Y), inverse * (k11 * value.Y - k12 * value.X));
        }
    }
}
