using FarseerPhysics.Collision;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.GameObjects
{
    /// <summary>
    /// Finds the closest object around the local player that it can interact with (open, drag, ...).
    /// </summary>
    class InteractableObjectFinder
    {
        private const float SearchRadius = 2.5f;

        private readonly World _physicsWorld;
        private readonly LocalPlayer _owner;

        private GameObject _closestObject;
        private float _closestDistanceSquared;

        public InteractableObjectFinder(World physicsWorld, LocalPlayer owner)
        {
            _physicsWorld = physicsWorld;
            _owner = owner;
        }

        public GameObject FindClosest()
        {
            _closestObject = null;
            _closestDistanceSquared = float.MaxValue;

            Vector2 position = _owner.Body.Position;
            AABB area = new AABB(position - new Vector2(SearchRadius), position + new Vector2(SearchRadius));
            _physicsWorld.QueryAABB(CheckFixture, ref area);

            return _closestObject;
        }

        private bool CheckFixture(Fixture fixture)
        {
            if (!(fixture.Body.UserData is GameObject gameObject) || gameObject == _owner || !gameObject.IsEnabled)
            {
                return true;
            }
            if (!(gameObject is IHighlightable highlightable) || fixture != highlightable.HighlightSensor ||
                !highlightable.IsWithinHighlightRange(_owner))
            {
                return true;
            }

            float distanceSquared = Vector2.DistanceSquared(_owner.Body.Position, gameObject.Body.Position);
            if (distanceSquared < _closestDistanceSquared)
            {
                _closestDistanceSquared = distanceSquared;
                _closestObject = gameObject;
            }
            return true;
        }
    }
}
