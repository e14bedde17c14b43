// Replacement for Farseer's Body, written for Final Days from the game's calls: a rigid body with its
// pose, velocities, damping, mass from its fixtures, body-wide fixture settings and collision events.
using System.Collections.Generic;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics
{
    /// <summary>
    /// Raised when one of the body's fixtures starts touching another fixture; <paramref name="fixtureA"/>
    /// is the body's own fixture. Returning false cancels the contact (no response, not touching).
    /// </summary>
    public delegate bool OnCollisionEventHandler(Fixture fixtureA, Fixture fixtureB, Contact contact);

    public class Body
    {
        private readonly List<OnCollisionEventHandler> _collisionHandlers = new List<OnCollisionEventHandler>();

        private Transform _xf;
        private Vector2 _localCenter;
        private BodyType _bodyType;
        private bool _enabled = true;
        private bool _awake = true;
        private bool _fixedRotation;
        private bool _isSensor;
        private float _restitution;
        private float _friction = Settings.DefaultFriction;
        private Category _collisionCategories = Category.Cat1;
        private Category _collidesWith = Category.All;
        private float _mass;
        private float _inertia;

        // Solver state: world centre of mass, angle, velocities, inverse mass and inertia.
        internal Vector2 C;
        internal float A;
        internal Vector2 V;
        internal float W;
        internal float InvMass;
        internal float InvI;

        internal readonly List<Joint> Joints = new List<Joint>();

        public Body(World world, Vector2 position = default, float rotation = 0, BodyType bodyType = BodyType.Static, object userData = null)
        {
            World = world;
            _bodyType = bodyType;
            UserData = userData;
            A = rotation;
            _xf.Set(position, rotation);
            C = position;
            ResetMassData();
            world?.AddBody(this);
        }

        public World World { get; internal set; }

        public object UserData { get; set; }

        public List<Fixture> FixtureList { get; } = new List<Fixture>();

        /// <summary>First entry of the linked list of this body's contacts.</summary>
        public ContactEdge ContactList { get; internal set; }

        public BodyType BodyType
        {
            get => _bodyType;
            set
            {
                if (_bodyType == value)
                    return;
                _bodyType = value;
                ResetMassData();
                if (_bodyType == BodyType.Static)
                {
                    V = Vector2.Zero;
                    W = 0;
                }
                World?.RefilterBody(this);
            }
        }

        public bool IsStatic => _bodyType == BodyType.Static;

        /// <summary>The body origin in world coordinates.</summary>
        public Vector2 Position
        {
            get => _xf.Position;
            set => SetPose(value, A);
        }

        public float Rotation
        {
            get => A;
            set => SetPose(_xf.Position, value);
        }

        public Vector2 WorldCenter => C;

        public Vector2 LocalCenter => _localCenter;

        public Vector2 LinearVelocity
        {
            get => V;
            set
            {
                if (_bodyType != BodyType.Static)
                    V = value;
            }
        }

        public float AngularVelocity
        {
            get => W;
            set
            {
                if (_bodyType != BodyType.Static)
                    W = value;
            }
        }

        /// <summary>Velocities are multiplied by clamp(1 - dt * damping, 0, 1) every step.</summary>
        public float LinearDamping { get; set; }

        public float AngularDamping { get; set; }

        public float Mass
        {
            get => _mass;
            set
            {
                if (_bodyType != BodyType.Dynamic || value <= 0)
                    return;
                float scale = _mass > 0 ? value / _mass : 1;
                _mass = value;
                InvMass = 1 / value;
                _inertia *= scale;
                InvI = _inertia > 0 && !_fixedRotation ? 1 / _inertia : 0;
            }
        }

        /// <summary>Rotational inertia about the centre of mass.</summary>
        public float Inertia => _inertia;

        /// <summary>
        /// A body with fixed rotation is not turned by collisions or joints; an angular velocity set on it
        /// still turns it.
        /// </summary>
        public bool FixedRotation
        {
            get => _fixedRotation;
            set
            {
                if (_fixedRotation == value)
                    return;
                _fixedRotation = value;
                W = 0;
                ResetMassData();
            }
        }

        /// <summary>A disabled body takes no part in the simulation, contacts, ray casts or queries.</summary>
        public bool Enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                    return;
                _enabled = value;
                World?.OnBodyEnabledChanged(this);
            }
        }

        /// <summary>Bodies do not sleep here; putting one to sleep stops it.</summary>
        public bool Awake
        {
            get => _awake;
            set
            {
                _awake = value;
                if (!value)
                    ResetDynamics();
            }
        }

        /// <summary>Sets every fixture's sensor flag.</summary>
        public bool IsSensor
        {
            get => _isSensor;
            set
            {
                _isSensor = value;
                foreach (var fixture in FixtureList)
                    fixture.IsSensor = value;
            }
        }

        /// <summary>Sets every fixture's restitution.</summary>
        public float Restitution
        {
            get => _restitution;
            set
            {
                _restitution = value;
                foreach (var fixture in FixtureList)
                    fixture.Restitution = value;
            }
        }

        /// <summary>Sets every fixture's friction.</summary>
        public float Friction
        {
            get => _friction;
            set
            {
                _friction = value;
                foreach (var fixture in FixtureList)
                    fixture.Friction = value;
            }
        }

        /// <summary>Reads the value last set on the body; setting it sets every fixture's categories.</summary>
        public Category CollisionCategories
        {
            get => _collisionCategories;
            set
            {
                _collisionCategories = value;
                foreach (var fixture in FixtureList)
                    fixture.CollisionCategories = value;
            }
        }

        /// <summary>Reads the value last set on the body; setting it sets every fixture's mask.</summary>
        public Category CollidesWith
        {
            get => _collidesWith;
            set
            {
                _collidesWith = value;
                foreach (var fixture in FixtureList)
                    fixture.CollidesWith = value;
            }
        }

        /// <summary>Raised when one of this body's fixtures begins touching another fixture (sensors included).</summary>
        public event OnCollisionEventHandler OnCollision
        {
            add => _collisionHandlers.Add(value);
            remove => _collisionHandlers.Remove(value);
        }

        public Fixture CreateFixture(Shape shape, object userData = null)
        {
            var fixture = new Fixture(this, shape, userData);
            FixtureList.Add(fixture);
            World?.AddFixture(fixture);
            ResetMassData();
            return fixture;
        }

        public void GetTransform(out Transform transform)
        {
            transform = _xf;
        }

        public Vector2 GetWorldPoint(Vector2 localPoint) => _xf.Apply(localPoint);

        public Vector2 GetLocalPoint(Vector2 worldPoint) => _xf.InverseApply(worldPoint);

        public Vector2 GetWorldVector(Vector2 localVector) => _xf.Rotate(localVector);

        public Vector2 GetLocalVector(Vector2 worldVector) => _xf.InverseRotate(worldVector);

        /// <summary>Moves the body to a new pose directly; contacts are brought up to date on the next step.</summary>
        public void SetTransformIgnoreContacts(ref Vector2 position, float angle)
        {
            SetPose(position, angle);
        }

        /// <summary>Stops the body: clears its velocities.</summary>
        public void ResetDynamics()
        {
            V = Vector2.Zero;
            W = 0;
        }

        /// <summary>Recomputes mass, centre of mass and inertia from the fixtures' densities and shapes.</summary>
        public void ResetMassData()
        {
            _mass = 0;
            _inertia = 0;
            InvMass = 0;
            InvI = 0;
            _localCenter = Vector2.Zero;

            if (_bodyType != BodyType.Dynamic)
            {
                C = _xf.Position;
                return;
            }

            Vector2 weightedCenter = Vector2.Zero;
            foreach (var fixture in FixtureList)
            {
                Shape shape = fixture.Shape;
                if (shape.Density <= 0)
                    continue;
                float mass = shape.Density * shape.Area;
                _mass += mass;
                weightedCenter += mass * shape.Centroid;
                _inertia += shape.Density * shape.AreaInertia;
            }

            if (_mass > 0)
            {
                _localCenter = weightedCenter / _mass;
                InvMass = 1 / _mass;
            }
            else
            {
                // A dynamic body always has mass.
                _mass = 1;
                InvMass = 1;
            }

            if (_inertia > 0 && !_fixedRotation)
            {
                _inertia -= _mass * _localCenter.LengthSquared();
                InvI = _inertia > 0 ? 1 / _inertia : 0;
            }
            else
            {
                _inertia = 0;
            }

            // Keep the origin in place; the centre moves, carrying the velocity of that point.
            Vector2 oldCenter = C;
            C = _xf.Apply(_localCenter);
            V += MathUtils.Cross(W, C - oldCenter);
        }

        internal void SetPose(Vector2 position, float angle)
        {
            A = angle;
            _xf.Set(position, angle);
            C = _xf.Apply(_localCenter);
            World?.SynchronizeFixtures(this);
        }

        /// <summary>Brings the transform up to date with the centre of mass and angle.</summary>
        internal void SynchronizeTransform()
        {
            _xf.Set(Vector2.Zero, A);
            _xf.Position = C - _xf.Rotate(_localCenter);
        }

        internal bool RaiseCollision(Fixture ownFixture, Fixture otherFixture, Contact contact)
        {
            bool keep = true;
            for (int i = 0; i < _collisionHandlers.Count; i++)
                keep &= _collisionHandlers[i](ownFixture, otherFixture, contact);
            return keep;
        }

        /// <summary>True unless a joint without CollideConnected connects the two bodies.</summary>
        internal bool ShouldCollide(Body other)
        {
            foreach (var joint in Joints)
                if (!joint.CollideConnected && (joint.BodyA == other || joint.BodyB == other))
                    return false;
            return true;
        }
    }
}
