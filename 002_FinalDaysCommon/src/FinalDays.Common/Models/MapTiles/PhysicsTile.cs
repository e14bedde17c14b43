/*
 * Gives a map tile a static square Farseer body, built either in the constructor or lazily on the
 * first read of Body, and removed from the world by Dispose. The fixture uses one shared rectangle
 * shape plus the category passed in by the subclass. HasBody counts a body only while it exists
 * and is enabled, so CreatePhysicsBody and SetPhysicsBody refuse to run while one is active, and
 * reading Body after disposal builds a fresh one.
 */
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using System;

namespace FinalDays.Common.Models.MapTiles
{
    /// <summary>
    /// Represents a tile in the map that has physics/collisions.
    /// </summary>
    public abstract class PhysicsTile : MapTile, IPhysicsObject, IDisposable
    {
        private readonly World _physicsWorld;
        private readonly Category _collisionCategories;

        private Body _body;

        // Only walls and masks can be drawn on layer 1
        public override byte MapLayer => 1;

        public Vector2 Position { get; }

        public Body Body
        {
            get
            {
                // Even a read-only access adds a body to the world when none is active.
                if (!HasBody)
                {
                    CreatePhysicsBody();
                }

                return _body;
            }
        }

        /// <summary>
        /// Does this object have a physics body?
        /// </summary>
        public bool HasBody => _body != null && _body.Enabled;

        public bool IsEnabled { get; set; }

        protected PhysicsTile(byte tileId, World physicsWorld, Vector2 position, Category collisionCategories, bool willCreateBody)
            : base(tileId)
        {
            _physicsWorld = physicsWorld;

            Position = position;

            _collisionCategories = collisionCategories;

            if (willCreateBody)
            {
                CreatePhysicsBody();
            }

            IsEnabled = true;
        }

        public void CreatePhysicsBody()
        {
            if (HasBody)
            {
                throw new Exception("Already has physics body!");
            }

            // The tile is stored as user data; CollisionDetail casts that to GameObject, which
            // yields null for a tile and marks the hit as a tile hit.
            _body = new Body(_physicsWorld, Position, 0, BodyType.Static, this);
            _body.CreateFixture(Shape, this);
            _body.CollisionCategories = _collisionCategories;
        }

        public void SetPhysicsBody(Body body)
        {
            if (HasBody)
            {
                throw new Exception("Already has physics body!");
            }

            _body = body;
        }

        public void ApplyKnockback(Vector2 force)
        {
            // DO NOTHING
        }

        public void Dispose()
        {
            IsEnabled = false;
            RemovePhysicsBody();
        }

        /// <summary>
        /// Disables and removes the physics body for this tile
        /// </summary>
        private void RemovePhysicsBody()
        {
            if (!HasBody)
            {
                return;
            }

            _body.Enabled = false;
            _physicsWorld.RemoveBody(_body);
            _body = null;
        }

        /// <summary>
        /// CreateRectangle takes half-width and half-height, so this is a 1 by 1 square centred on
        /// Position with density 1.
        /// </summary>
        private static readonly Shape Shape = new PolygonShape(PolygonTools.CreateRectangle(0.5f, 0.5f), 1);
    }
}
