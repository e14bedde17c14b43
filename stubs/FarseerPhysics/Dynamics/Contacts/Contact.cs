// Replacement for Farseer's Contact, written for Final Days from the game's calls: a persistent pair of
// fixtures whose bounding boxes overlap, its touching state, and the impulse solver for its points.
using System;
using FarseerPhysics.Collision;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics.Contacts
{
    public class Contact
    {
        private struct PointState
        {
            public Vector2 RA, RB;
            public float NormalK, TangentK, VelocityBias;
            public float NormalImpulse, TangentImpulse;
        }

        private Manifold _manifold;
        private PointState _point0, _point1;

        internal Contact(Fixture fixtureA, Fixture fixtureB)
        {
            FixtureA = fixtureA;
            FixtureB = fixtureB;
            NodeA = new ContactEdge { Contact = this, Other = fixtureB.Body };
            NodeB = new ContactEdge { Contact = this, Other = fixtureA.Body };
        }

        public Fixture FixtureA { get; }

        public Fixture FixtureB { get; }

        /// <summary>True while the two shapes overlap (and no collision handler cancelled the contact).</summary>
        public bool IsTouching { get; private set; }

        /// <summary>A disabled contact gets no response this step; it is enabled again on the next.</summary>
        public bool Enabled { get; set; } = true;

        public float Friction => MathF.Sqrt(FixtureA.Friction * FixtureB.Friction);

        public float Restitution => Math.Max(FixtureA.Restitution, FixtureB.Restitution);

        internal ContactEdge NodeA { get; }

        internal ContactEdge NodeB { get; }

        internal bool IsDestroyed { get; set; }

        internal int ListIndex { get; set; }

        internal long Key => PairKey(FixtureA, FixtureB);

        internal static long PairKey(Fixture a, Fixture b)
        {
            int low = Math.Min(a.Id, b.Id), high = Math.Max(a.Id, b.Id);
            return ((long)low << 32) | (uint)high;
        }

        internal bool IsSensor => FixtureA.IsSensor || FixtureB.IsSensor;

        /// <summary>The normal (from fixture A to fixture B) and the world contact points.</summary>
        public void GetWorldManifold(out Vector2 normal, out FixedArray2<Vector2> points)
        {
            normal = _manifold.Normal;
            points = _manifold.Points;
            if (_manifold.PointCount == 1)
                points.Value1 = points.Value0;
        }

        internal int PointCount => _manifold.PointCount;

        /// <summary>Runs the narrow phase and raises the collision events when the contact starts touching.</summary>
        internal void Update()
        {
            bool wasTouching = IsTouching;
            Enabled = true;

            Body bodyA = FixtureA.Body, bodyB = FixtureB.Body;
            bodyA.GetTransform(out Transform xfA);
            bodyB.GetTransform(out Transform xfB);
            Narrowphase.Collide(FixtureA.Shape, ref xfA, FixtureB.Shape, ref xfB, out var manifold);

            // Keep the last manifold so that callers can still ask where a contact touched.
            if (manifold.PointCount > 0)
                _manifold = manifold;
            else
                _manifold.PointCount = 0;

            IsTouching = manifold.PointCount > 0;
            if (!IsTouching || wasTouching)
                return;

            bool keep = bodyA.RaiseCollision(FixtureA, FixtureB, this);
            if (!IsDestroyed)
                keep &= bodyB.RaiseCollision(FixtureB, FixtureA, this);
            if (!keep)
            {
                Enabled = false;
                IsTouching = false;
            }
        }

        internal void InitVelocityConstraints()
        {
            Body bodyA = FixtureA.Body, bodyB = FixtureB.Body;
            Vector2 normal = _manifold.Normal;
            Vector2 tangent = new Vector2(-normal.Y, normal.X);
            float restitution = Restitution;

            for (int i = 0; i < _manifold.PointCount; i++)
            {
                ref PointState point = ref i == 0 ? ref _point0 : ref _point1;
                Vector2 p = _manifold.Points[i];
                point.RA = p - bodyA.C;
                point.RB = p - bodyB.C;
                point.NormalK = InverseMass(bodyA, bodyB, point.RA, point.RB, normal);
                point.TangentK = InverseMass(bodyA, bodyB, point.RA, point.RB, tangent);
                point.NormalImpulse = 0;
                point.TangentImpulse = 0;

                float approach = Vector2.Dot(normal, RelativeVelocity(bodyA, bodyB, point.RA, point.RB));
                point.VelocityBias = approach < -Settings.VelocityThreshold ? -restitution * approach : 0;
            }
        }

        internal void SolveVelocityConstraints()
        {
            Body bodyA = FixtureA.Body, bodyB = FixtureB.Body;
            Vector2 normal = _manifold.Normal;
            Vector2 tangent = new Vector2(-normal.Y, normal.X);
            float friction = Friction;

            for (int i = 0; i < _manifold.PointCount; i++)
            {
                ref PointState point = ref i == 0 ? ref _point0 : ref _point1;

                // Friction, bounded by the normal impulse.
                if (point.TangentK > 0)
                {
                    float vt = Vector2.Dot(tangent, RelativeVelocity(bodyA, bodyB, point.RA, point.RB));
                    float limit = friction * point.NormalImpulse;
                    float newImpulse = MathUtils.Clamp(point.TangentImpulse - vt / point.TangentK, -limit, limit);
                    ApplyImpulse(bodyA, bodyB, point.RA, point.RB, (newImpulse - point.TangentImpulse) * tangent);
                    point.TangentImpulse = newImpulse;
                }

                // Non-penetration (with restitution), pushing only.
                if (point.NormalK > 0)
                {
                    float vn = Vector2.Dot(normal, RelativeVelocity(bodyA, bodyB, point.RA, point.RB));
                    float newImpulse = Math.Max(point.NormalImpulse - (vn - point.VelocityBias) / point.NormalK, 0);
                    ApplyImpulse(bodyA, bodyB, point.RA, point.RB, (newImpulse - point.NormalImpulse) * normal);
                    point.NormalImpulse = newImpulse;
                }
            }
        }

        /// <summary>Pushes overlapping bodies apart directly. Returns true when the overlap is small.</summary>
        internal bool SolvePositionConstraints()
        {
            Body bodyA = FixtureA.Body, bodyB = FixtureB.Body;
            bodyA.GetTransform(out Transform xfA);
            bodyB.GetTransform(out Transform xfB);
            Narrowphase.Collide(FixtureA.Shape, ref xfA, FixtureB.Shape, ref xfB, out var manifold);

            float minSeparation = 0;
            for (int i = 0; i < manifold.PointCount; i++)
            {
                Vector2 normal = manifold.Normal;
                Vector2 p = manifold.Points[i];
                float separation = manifold.Separations[i];
                minSeparation = Math.Min(minSeparation, separation);

                Vector2 rA = p - bodyA.C, rB = p - bodyB.C;
                float k = InverseMass(bodyA, bodyB, rA, rB, normal);
                if (k <= 0)
                    continue;
                float correction = MathUtils.Clamp(Settings.Baumgarte * (separation + Settings.LinearSlop), -Settings.MaxLinearCorrection, 0);
                Vector2 impulse = (-correction / k) * normal;

                bodyA.C -= bodyA.InvMass * impulse;
                bodyA.A -= bodyA.InvI * MathUtils.Cross(rA, impulse);
                bodyB.C += bodyB.InvMass * impulse;
                bodyB.A += bodyB.InvI * MathUtils.Cross(rB, impulse);
                bodyA.SynchronizeTransform();
                bodyB.SynchronizeTransform();
            }
            return minSeparation >= -3 * Settings.LinearSlop;
        }

        private static float InverseMass(Body a, Body b, Vector2 rA, Vector2 rB, Vector2 direction)
        {
            float crossA = MathUtils.Cross(rA, direction), crossB = MathUtils.Cross(rB, direction);
            return a.InvMass + b.InvMass + a.InvI * crossA * crossA + b.InvI * crossB * crossB;
        }

        private static Vector2 RelativeVelocity(Body a, Body b, Vector2 rA, Vector2 rB)
        {
            return b.V + MathUtils.Cross(b.W, rB) - a.V - MathUtils.Cross(a.W, rA);
        }

        private static void ApplyImpulse(Body a, Body b, Vector2 rA, Vector2 rB, Vector2 impulse)
        {
            a.V -= a.InvMass * impulse;
            a.W -= a.InvI * MathUtils.Cross(rA, impulse);
            b.V += b.InvMass * impulse;
            b.W += b.InvI * MathUtils.Cross(rB, impulse);
        }
    }
}
