// Replacement for Farseer's Fixture, written for Final Days from the game's calls: a shape attached
// to a body, with its collision filter, sensor flag and surface material.
using FarseerPhysics.Collision;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics
{
    public class Fixture
    {
        private static int _nextId;

        private Category _collisionCategories = Category.Cat1;
        private Category _collidesWith = Category.All;
        private bool _isSensor;

        internal Fixture(Body body, Shape shape, object userData)
        {
            Body = body;
            Shape = shape.Clone();
            UserData = userData;
            Id = System.Threading.Interlocked.Increment(ref _nextId);
            Proxy = new FixtureProxy { Fixture = this };
        }

        internal int Id { get; }

        internal FixtureProxy Proxy { get; }

        internal bool IsInBroadPhase { get; set; }

        public Body Body { get; }

        public Shape Shape { get; }

        public object UserData { get; set; }

        public float Friction { get; set; } = Settings.DefaultFriction;

        public float Restitution { get; set; }

        public bool IsSensor
        {
            get => _isSensor;
            set
            {
                _isSensor = value;
                Body.World?.Refilter(this);
            }
        }

        /// <summary>The categories this fixture belongs to.</summary>
        public Category CollisionCategories
        {
            get => _collisionCategories;
            set
            {
                _collisionCategories = value;
                Body.World?.Refilter(this);
            }
        }

        /// <summary>The categories this fixture collides with.</summary>
        public Category CollidesWith
        {
            get => _collidesWith;
            set
            {
                _collidesWith = value;
                Body.World?.Refilter(this);
            }
        }

        internal bool ShouldCollide(Fixture other)
        {
            return (CollidesWith & other.CollisionCategories) != 0 && (CollisionCategories & other.CollidesWith) != 0;
        }

        public bool RayCast(out RayCastOutput output, ref RayCastInput input, int childIndex)
        {
            Body.GetTransform(out Transform transform);
            return Shape.RayCast(out output, ref input, ref transform);
        }

        public bool TestPoint(ref Vector2 point)
        {
            Body.GetTransform(out Transform transform);
            return Shape.TestPoint(ref transform, ref point);
        }

        public void GetAABB(out AABB aabb, int childIndex)
        {
            Body.GetTransform(out Transform transform);
            Shape.ComputeAABB(out aabb, ref transform);
        }
    }
}
