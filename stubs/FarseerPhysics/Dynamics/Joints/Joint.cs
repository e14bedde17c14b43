// Replacement for Farseer's Joint, written for Final Days from the game's calls: the base of the
// constraints between two bodies, with helpers shared by the joint solvers.
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics.Joints
{
    public abstract class Joint
    {
        private bool _collideConnected;

        protected Joint(Body bodyA, Body bodyB)
        {
            BodyA = bodyA;
            BodyB = bodyB;
        }

        public Body BodyA { get; }

        public Body BodyB { get; }

        public bool Enabled { get; set; } = true;

        /// <summary>Whether the two connected bodies still collide with each other (off by default).</summary>
        public bool CollideConnected
        {
            get => _collideConnected;
            set
            {
                if (_collideConnected == value)
                    return;
                _collideConnected = value;
                World?.RefilterBody(BodyA);
                World?.RefilterBody(BodyB);
            }
        }

        public object UserData { get; set; }

        public abstract Vector2 WorldAnchorA { get; }

        public abstract Vector2 WorldAnchorB { get; }

        internal World World { get; set; }

        internal abstract void InitVelocityConstraints(float dt);

        internal abstract void SolveVelocityConstraints(float dt);

        /// <summary>Corrects positional drift directly. Returns true when the error is small.</summary>
        internal abstract bool SolvePositionConstraints();

        /// <summary>Arm from the body's centre of mass to a body-local anchor, in world orientation.</summary>
        protected static Vector2 Arm(Body body, Vector2 localAnchor)
        {
            body.GetTransform(out Transform xf);
            return xf.Rotate(localAnchor - body.LocalCenter);
        }

        /// <summary>Applies a linear impulse at the anchors (minus to A, plus to B) and an angular impulse.</summary>
        protected static void Apply(Body a, Body b, Vector2 rA, Vector2 rB, Vector2 impulse, float angularImpulse)
        {
            a.V -= a.InvMass * impulse;
            a.W -= a.InvI * (MathUtils.Cross(rA, impulse) + angularImpulse);
            b.V += b.InvMass * impulse;
            b.W += b.InvI * (MathUtils.Cross(rB, impulse) + angularImpulse);
        }

        /// <summary>Moves the bodies by a positional impulse (as in Apply) and refreshes their transforms.</summary>
        protected static void Move(Body a, Body b, Vector2 rA, Vector2 rB, Vector2 impulse, float angularImpulse)
        {
            a.C -= a.InvMass * impulse;
            a.A -= a.InvI * (MathUtils.Cross(rA, impulse) + angularImpulse);
            b.C += b.InvMass * impulse;
            b.A += b.InvI * (MathUtils.Cross(rB, impulse) + angularImpulse);
            a.SynchronizeTransform();
            b.SynchronizeTransform();
        }
    }
}
