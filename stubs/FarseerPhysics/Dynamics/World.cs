// Replacement for Farseer's World, written for Final Days from the game's calls: owns the bodies,
// fixtures, contacts and joints, steps the simulation, and answers ray casts, box queries and point tests.
using System;
using System.Collections.Generic;
using FarseerPhysics.Collision;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Dynamics.Joints;
using Microsoft.Xna.Framework;

namespace FarseerPhysics.Dynamics
{
    public class World
    {
        private readonly BroadPhase _broadPhase = new BroadPhase();
        private readonly Dictionary<long, Contact> _contacts = new Dictionary<long, Contact>();
        private readonly List<Contact> _contactList = new List<Contact>();
        private readonly List<Contact> _contactBuffer = new List<Contact>();
        private readonly List<Contact> _solverContacts = new List<Contact>();
        private readonly List<Joint> _solverJoints = new List<Joint>();
        private readonly List<Body> _movingBodies = new List<Body>();
        private readonly Action<Fixture, Fixture> _addPair;

        public World(Vector2 gravity)
        {
            Gravity = gravity;
            _addPair = AddPair;
        }

        public Vector2 Gravity { get; set; }

        public List<Body> BodyList { get; } = new List<Body>();

        public List<Joint> JointList { get; } = new List<Joint>();

        public IReadOnlyList<Contact> ContactList => _contactList;

        #region Bodies, fixtures and joints

        internal void AddBody(Body body)
        {
            BodyList.Add(body);
        }

        public void RemoveBody(Body body)
        {
            if (body.World != this || !BodyList.Remove(body))
                return;

            foreach (var joint in body.Joints.ToArray())
                RemoveJoint(joint);
            DestroyContacts(body);
            foreach (var fixture in body.FixtureList)
                RemoveProxy(fixture);
            body.World = null;
        }

        internal void AddFixture(Fixture fixture)
        {
            if (fixture.Body.Enabled)
                AddProxy(fixture);
        }

        public void AddJoint(Joint joint)
        {
            if (joint.World == this)
                return;
            joint.World = this;
            JointList.Add(joint);
            joint.BodyA.Joints.Add(joint);
            joint.BodyB.Joints.Add(joint);

            // Bodies held by a joint do not collide unless asked to.
            if (!joint.CollideConnected)
            {
                for (ContactEdge edge = joint.BodyA.ContactList; edge != null;)
                {
                    Contact contact = edge.Contact;
                    Body other = edge.Other;
                    edge = edge.Next;
                    if (other == joint.BodyB)
                        DestroyContact(contact);
                }
            }
        }

        public void RemoveJoint(Joint joint)
        {
            if (joint.World != this)
                return;
            joint.World = null;
            JointList.Remove(joint);
            joint.BodyA.Joints.Remove(joint);
            joint.BodyB.Joints.Remove(joint);
            RefilterBody(joint.BodyA);
            RefilterBody(joint.BodyB);
        }

        /// <summary>Removes every body and joint.</summary>
        public void Clear()
        {
            foreach (var joint in JointList.ToArray())
                RemoveJoint(joint);
            foreach (var body in BodyList.ToArray())
                RemoveBody(body);
            _broadPhase.Clear();
        }

        #endregion

        #region Broad phase bookkeeping

        private void AddProxy(Fixture fixture)
        {
            if (fixture.IsInBroadPhase)
                return;
            fixture.GetAABB(out AABB aabb, 0);
            _broadPhase.Add(fixture.Proxy, ref aabb);
            fixture.IsInBroadPhase = true;
        }

        private void RemoveProxy(Fixture fixture)
        {
            if (!fixture.IsInBroadPhase)
                return;
            _broadPhase.Remove(fixture.Proxy);
            fixture.IsInBroadPhase = false;
        }

        internal void SynchronizeFixtures(Body body)
        {
            foreach (var fixture in body.FixtureList)
            {
                if (!fixture.IsInBroadPhase)
                    continue;
                fixture.GetAABB(out AABB aabb, 0);
                _broadPhase.Update(fixture.Proxy, ref aabb);
            }
        }

        internal void OnBodyEnabledChanged(Body body)
        {
            if (body.Enabled)
            {
                foreach (var fixture in body.FixtureList)
                    AddProxy(fixture);
            }
            else
            {
                DestroyContacts(body);
                foreach (var fixture in body.FixtureList)
                    RemoveProxy(fixture);
            }
        }

        /// <summary>A fixture's filter or sensor flag changed: look for its pairs again.</summary>
        internal void Refilter(Fixture fixture)
        {
            if (fixture.IsInBroadPhase)
                _broadPhase.MarkMoved(fixture.Proxy);
        }

        internal void RefilterBody(Body body)
        {
            foreach (var fixture in body.FixtureList)
                Refilter(fixture);
        }

        #endregion

        #region Contacts

        private static bool CanCollide(Fixture a, Fixture b)
        {
            Body bodyA = a.Body, bodyB = b.Body;
            return bodyA != bodyB
                && (bodyA.BodyType == BodyType.Dynamic || bodyB.BodyType == BodyType.Dynamic)
                && bodyA.Enabled && bodyB.Enabled
                && a.ShouldCollide(b)
                && bodyA.ShouldCollide(bodyB);
        }

        private void AddPair(Fixture a, Fixture b)
        {
            if (!CanCollide(a, b))
                return;
            long key = Contact.PairKey(a, b);
            if (_contacts.ContainsKey(key))
                return;

            var contact = a.Id < b.Id ? new Contact(a, b) : new Contact(b, a);
            _contacts.Add(key, contact);
            contact.ListIndex = _contactList.Count;
            _contactList.Add(contact);
            Link(contact.FixtureA.Body, contact.NodeA);
            Link(contact.FixtureB.Body, contact.NodeB);
        }

        private static void Link(Body body, ContactEdge edge)
        {
            edge.Prev = null;
            edge.Next = body.ContactList;
            if (body.ContactList != null)
                body.ContactList.Prev = edge;
            body.ContactList = edge;
        }

        private static void Unlink(Body body, ContactEdge edge)
        {
            if (edge.Prev != null)
                edge.Prev.Next = edge.Next;
            if (edge.Next != null)
                edge.Next.Prev = edge.Prev;
            if (body.ContactList == edge)
                body.ContactList = edge.Next;
            edge.Prev = null;
            edge.Next = null;
        }

        private void DestroyContact(Contact contact)
        {
            if (contact.IsDestroyed)
                return;
            contact.IsDestroyed = true;
            _contacts.Remove(contact.Key);

            // Swap-remove from the list.
            int last = _contactList.Count - 1;
            Contact moved = _contactList[last];
            _contactList[contact.ListIndex] = moved;
            moved.ListIndex = contact.ListIndex;
            _contactList.RemoveAt(last);
            Unlink(contact.FixtureA.Body, contact.NodeA);
            Unlink(contact.FixtureB.Body, contact.NodeB);
        }

        private void DestroyContacts(Body body)
        {
            while (body.ContactList != null)
                DestroyContact(body.ContactList.Contact);
        }

        private void UpdateContacts()
        {
            _contactBuffer.Clear();
            _contactBuffer.AddRange(_contactList);
            foreach (var contact in _contactBuffer)
            {
                if (contact.IsDestroyed)
                    continue;

                Fixture a = contact.FixtureA, b = contact.FixtureB;
                if (!CanCollide(a, b) || !a.IsInBroadPhase || !b.IsInBroadPhase
                    || !AABB.TestOverlap(ref a.Proxy.FatAABB, ref b.Proxy.FatAABB))
                {
                    DestroyContact(contact);
                    continue;
                }

                contact.Update();
            }
        }

        #endregion

        #region Stepping

        /// <summary>Advances the simulation by <paramref name="dt"/> seconds.</summary>
        public void Step(float dt)
        {
            if (dt <= 0)
                return;

            _broadPhase.UpdatePairs(_addPair);
            UpdateContacts();
            Solve(dt);
        }

        private void Solve(float dt)
        {
            _movingBodies.Clear();
            foreach (var body in BodyList)
                if (body.Enabled && body.BodyType != BodyType.Static)
                    _movingBodies.Add(body);

            // Integrate gravity, then damp exactly as v *= clamp(1 - dt * damping, 0, 1).
            foreach (var body in _movingBodies)
            {
                if (body.BodyType != BodyType.Dynamic)
                    continue;
                body.V += dt * Gravity;
                body.V *= MathUtils.Clamp(1 - dt * body.LinearDamping, 0, 1);
                body.W *= MathUtils.Clamp(1 - dt * body.AngularDamping, 0, 1);
            }

            _solverContacts.Clear();
            foreach (var contact in _contactList)
                if (contact.IsTouching && contact.Enabled && !contact.IsSensor && contact.PointCount > 0)
                    _solverContacts.Add(contact);

            _solverJoints.Clear();
            foreach (var joint in JointList)
                if (joint.Enabled && joint.BodyA.Enabled && joint.BodyB.Enabled)
                    _solverJoints.Add(joint);

            foreach (var joint in _solverJoints)
                joint.InitVelocityConstraints(dt);
            foreach (var contact in _solverContacts)
                contact.InitVelocityConstraints();

            for (int i = 0; i < Settings.VelocityIterations; i++)
            {
                foreach (var joint in _solverJoints)
                    joint.SolveVelocityConstraints(dt);
                foreach (var contact in _solverContacts)
                    contact.SolveVelocityConstraints();
            }

            // Integrate positions, capping the motion of one step.
            foreach (var body in _movingBodies)
            {
                Vector2 translation = dt * body.V;
                if (translation.LengthSquared() > Settings.MaxTranslation * Settings.MaxTranslation)
                {
                    body.V *= Settings.MaxTranslation / translation.Length();
                    translation = dt * body.V;
                }
                float rotation = dt * body.W;
                if (Math.Abs(rotation) > Settings.MaxRotation)
                {
                    body.W *= Settings.MaxRotation / Math.Abs(rotation);
                    rotation = dt * body.W;
                }
                body.C += translation;
                body.A += rotation;
                body.SynchronizeTransform();
            }

            for (int i = 0; i < Settings.PositionIterations; i++)
            {
                bool solved = true;
                foreach (var contact in _solverContacts)
                    solved &= contact.SolvePositionConstraints();
                foreach (var joint in _solverJoints)
                    solved &= joint.SolvePositionConstraints();
                if (solved)
                    break;
            }

            foreach (var body in _movingBodies)
                SynchronizeFixtures(body);
        }

        #endregion

        #region Queries

        /// <summary>
        /// Casts a ray from point1 to point2. For each fixture hit the callback gets the fixture, the hit point, the
        /// surface normal and the fraction along the ray, and returns: -1 to ignore the fixture, 0 to stop, a
        /// fraction to clip the ray there (closest hit), or 1 to go on unclipped. Rays starting inside a shape do
        /// not hit it.
        /// </summary>
        public void RayCast(Func<Fixture, Vector2, Vector2, float, float> callback, Vector2 point1, Vector2 point2)
        {
            if (Vector2.DistanceSquared(point1, point2) < Settings.Epsilon * Settings.Epsilon)
                return;

            _broadPhase.RayCast(point1, point2, (proxy, maxFraction) =>
            {
                var input = new RayCastInput { Point1 = point1, Point2 = point2, MaxFraction = maxFraction };
                Fixture fixture = proxy.Fixture;
                if (!fixture.IsInBroadPhase || !fixture.RayCast(out RayCastOutput output, ref input, 0))
                    return maxFraction;

                float fraction = output.Fraction;
                Vector2 point = point1 + fraction * (point2 - point1);
                float value = callback(fixture, point, output.Normal, fraction);
                if (value == 0)
                    return 0;
                if (value > 0 && value < maxFraction)
                    return value;
                return maxFraction;
            });
        }

        /// <summary>Calls back with every fixture whose bounds overlap the box, until the callback returns false.</summary>
        public void QueryAABB(Func<Fixture, bool> callback, ref AABB aabb)
        {
            _broadPhase.Query(ref aabb, proxy => !proxy.Fixture.IsInBroadPhase || callback(proxy.Fixture));
        }

        /// <summary>The first fixture found that contains the point, or null.</summary>
        public Fixture TestPoint(Vector2 point)
        {
            Fixture found = null;
            var area = new AABB { LowerBound = point - new Vector2(Settings.Epsilon), UpperBound = point + new Vector2(Settings.Epsilon) };
            _broadPhase.Query(ref area, proxy =>
            {
                if (!proxy.Fixture.TestPoint(ref point))
                    return true;
                found = proxy.Fixture;
                return false;
            });
            return found;
        }

        #endregion
    }
}
