// Replacement for Farseer's PrismaticJoint, written for Final Days from the game's calls: lets body B
// slide along an axis fixed in body A (no sideways motion, no relative turning), with optional
// translation limits and a motor with a force cap.
using System;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics.Joints
{
    public class PrismaticJoint : Joint
    {
        private readonly Vector2 _localAxis;
        private Vector2 _axis, _perpendicular;
        private Vector2 _rA, _rB;
        private float _a1, _a2, _s1, _s2;
        private float _axialMass, _perpendicularMass, _angularMass;
        private float _motorImpulse, _lowerImpulse, _upperImpulse;
        private float _lowerLimit, _upperLimit;

        /// <param name="anchor">The anchor, in world coordinates or (when not) as the local anchor of both bodies.</param>
        /// <param name="axis">The direction of travel in world coordinates.</param>
        public PrismaticJoint(Body bodyA, Body bodyB, Vector2 anchor, Vector2 axis, bool useWorldCoordinates = false)
            : base(bodyA, bodyB)
        {
            LocalAnchorA = useWorldCoordinates ? bodyA.GetLocalPoint(anchor) : anchor;
            LocalAnchorB = useWorldCoordinates ? bodyB.GetLocalPoint(anchor) : anchor;
            Axis = axis;
            _localAxis = bodyA.GetLocalVector(MathUtils.SafeNormalize(axis, Vector2.UnitX));
            ReferenceAngle = bodyB.Rotation - bodyA.Rotation;
        }

        public Vector2 LocalAnchorA { get; set; }

        public Vector2 LocalAnchorB { get; set; }

        public float ReferenceAngle { get; set; }

        /// <summary>The axis as given when the joint was made.</summary>
        public Vector2 Axis { get; }

        public override Vector2 WorldAnchorA => BodyA.GetWorldPoint(LocalAnchorA);

        public override Vector2 WorldAnchorB => BodyB.GetWorldPoint(LocalAnchorB);

        /// <summary>How far anchor B is from anchor A along the axis.</summary>
        public float JointTranslation => Vector2.Dot(WorldAnchorB - WorldAnchorA, BodyA.GetWorldVector(_localAxis));

        public bool LimitEnabled { get; set; }

        public float LowerLimit
        {
            get => _lowerLimit;
            set => _lowerLimit = value;
        }

        public float UpperLimit
        {
            get => _upperLimit;
            set => _upperLimit = value;
        }

        public bool MotorEnabled { get; set; }

        /// <summary>Target speed of the motor along the axis.</summary>
        public float MotorSpeed { get; set; }

        /// <summary>Largest force the motor may use.</summary>
        public float MaxMotorForce { get; set; }

        public void SetLimits(float lower, float upper)
        {
            _lowerLimit = Math.Min(lower, upper);
            _upperLimit = Math.Max(lower, upper);
        }

        private void ComputeJacobians(Vector2 rA, Vector2 rB)
        {
            Body a = BodyA, b = BodyB;
            Vector2 d = b.C + rB - a.C - rA;
            _axis = a.GetWorldVector(_localAxis);
            _perpendicular = new Vector2(-_axis.Y, _axis.X);
            _a1 = MathUtils.Cross(d + rA, _axis);
            _a2 = MathUtils.Cross(rB, _axis);
            _s1 = MathUtils.Cross(d + rA, _perpendicular);
            _s2 = MathUtils.Cross(rB, _perpendicular);
        }

        private float DirectionalInverseMass(float c1, float c2)
        {
            return BodyA.InvMass + BodyB.InvMass + BodyA.InvI * c1 * c1 + BodyB.InvI * c2 * c2;
        }

        private static float Invert(float k) => k > 0 ? 1 / k : 0;

        internal override void InitVelocityConstraints(float dt)
        {
            _rA = Arm(BodyA, LocalAnchorA);
            _rB = Arm(BodyB, LocalAnchorB);
            ComputeJacobians(_rA, _rB);
            _axialMass = Invert(DirectionalInverseMass(_a1, _a2));
            _perpendicularMass = Invert(DirectionalInverseMass(_s1, _s2));
            _angularMass = Invert(BodyA.InvI + BodyB.InvI);
            _motorImpulse = _lowerImpulse = _upperImpulse = 0;
        }

        private float AxialSpeed()
        {
            Body a = BodyA, b = BodyB;
            return Vector2.Dot(_axis, b.V - a.V) + _a2 * b.W - _a1 * a.W;
        }

        private void ApplyAxial(float impulse)
        {
            Body a = BodyA, b = BodyB;
            a.V -= a.InvMass * impulse * _axis;
            a.W -= a.InvI * impulse * _a1;
            b.V += b.InvMass * impulse * _axis;
            b.W += b.InvI * impulse * _a2;
        }

        internal override void SolveVelocityConstraints(float dt)
        {
            Body a = BodyA, b = BodyB;

            if (MotorEnabled && _axialMass > 0)
            {
                float maxImpulse = dt * MaxMotorForce;
                float old = _motorImpulse;
                _motorImpulse = MathUtils.Clamp(old + _axialMass * (MotorSpeed - AxialSpeed()), -maxImpulse, maxImpulse);
                ApplyAxial(_motorImpulse - old);
            }

            if (LimitEnabled && _axialMass > 0)
            {
                // Speculative limits: allow closing the remaining gap in this step, no more.
                float translation = Vector2.Dot(_axis, b.C + _rB - a.C - _rA);

                float lowerGap = translation - _lowerLimit;
                float old = _lowerImpulse;
                _lowerImpulse = Math.Max(old - _axialMass * (AxialSpeed() + Math.Max(lowerGap, 0) / dt), 0);
                ApplyAxial(_lowerImpulse - old);

                float upperGap = _upperLimit - translation;
                old = _upperImpulse;
                _upperImpulse = Math.Max(old - _axialMass * (-AxialSpeed() + Math.Max(upperGap, 0) / dt), 0);
                ApplyAxial(-(_upperImpulse - old));
            }

            if (_angularMass > 0)
            {
                float impulse = -_angularMass * (b.W - a.W);
                a.W -= a.InvI * impulse;
                b.W += b.InvI * impulse;
            }

            if (_perpendicularMass > 0)
            {
                float cdot = Vector2.Dot(_perpendicular, b.V - a.V) + _s2 * b.W - _s1 * a.W;
                float impulse = -_perpendicularMass * cdot;
                a.V -= a.InvMass * impulse * _perpendicular;
                a.W -= a.InvI * impulse * _s1;
                b.V += b.InvMass * impulse * _perpendicular;
                b.W += b.InvI * impulse * _s2;
            }
        }

        internal override bool SolvePositionConstraints()
        {
            Body a = BodyA, b = BodyB;

            float angleError = b.A - a.A - ReferenceAngle;
            float angularMass = Invert(a.InvI + b.InvI);
            if (angularMass > 0)
            {
                float impulse = -angularMass * MathUtils.Clamp(angleError, -Settings.MaxAngularCorrection, Settings.MaxAngularCorrection);
                Move(a, b, Vector2.Zero, Vector2.Zero, Vector2.Zero, impulse);
            }

            Vector2 rA = Arm(a, LocalAnchorA), rB = Arm(b, LocalAnchorB);
            ComputeJacobians(rA, rB);
            Vector2 d = b.C + rB - a.C - rA;

            float sideError = Vector2.Dot(_perpendicular, d);
            float perpendicularMass = Invert(DirectionalInverseMass(_s1, _s2));
            if (perpendicularMass > 0)
                MoveAlong(_perpendicular, _s1, _s2, -perpendicularMass * MathUtils.Clamp(sideError, -Settings.MaxLinearCorrection, Settings.MaxLinearCorrection));

            float limitError = 0;
            if (LimitEnabled)
            {
                rA = Arm(a, LocalAnchorA);
                rB = Arm(b, LocalAnchorB);
                ComputeJacobians(rA, rB);
                float translation = Vector2.Dot(_axis, b.C + rB - a.C - rA);
                if (translation < _lowerLimit)
                    limitError = translation - _lowerLimit;
                else if (translation > _upperLimit)
                    limitError = translation - _upperLimit;

                float axialMass = Invert(DirectionalInverseMass(_a1, _a2));
                if (limitError != 0 && axialMass > 0)
                    MoveAlong(_axis, _a1, _a2, -axialMass * MathUtils.Clamp(limitError, -Settings.MaxLinearCorrection, Settings.MaxLinearCorrection));
            }

            return Math.Abs(sideError) <= Settings.LinearSlop && Math.Abs(limitError) <= Settings.LinearSlop
                && Math.Abs(angleError) <= Settings.AngularSlop;
        }

        private void MoveAlong(Vector2 direction, float c1, float c2, float impulse)
        {
            Body a = BodyA, b = BodyB;
            a.C -= a.InvMass * impulse * direction;
            a.A -= a.InvI * impulse * c1;
            b.C += b.InvMass * impulse * direction;
            b.A += b.InvI * impulse * c2;
            a.SynchronizeTransform();
            b.SynchronizeTransform();
        }
    }
}
