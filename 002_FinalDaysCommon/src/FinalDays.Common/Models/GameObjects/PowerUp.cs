/*
 * Power-ups are non-rotating bouncy circles in the Items category whose per-type details come from
 * PowerUpDetails.Get. Their default mask ignores NPCs and doors, a narrower walls-and-doors mask
 * exists for thrown ones, and a collision handler lets players pass through them.
 */
using System;

using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;

using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects.PowerUps;

using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects
{
    public abstract class PowerUp : GameObject
    {
        public const float Radius = 12f / 32;

        /// <summary>
        /// Default mask: collide with every category except NPCs and Doors.
        /// </summary>
        protected const Category DefaultCollidesWith = ~(CollisionCategory.NPCs | CollisionCategory.Doors);
        protected const Category CollidesWithWhenThrown = CollisionCategory.Walls | CollisionCategory.Doors;

        public override ObjectType ObjectType => ObjectType.PowerUp;

        public PowerUpType Type { get; }
        public PowerUpDetail PowerUpDetail { get; }

        public float? RemainingLifespan { get; protected set; }
        
        public bool IsFlying { get; protected set; }
        
        private static readonly Shape Shape = new CircleShape(Radius, density: 1.1f);

        protected PowerUp(World physicsWorld, Vector2 position, PowerUpType type)
            : base(physicsWorld)
        {
            this.Body = new Body(physicsWorld, position, 0, BodyType.Dynamic, this);
            this.Body.CreateFixture(Shape, this);

            this.Body.LinearDamping = 5;
            this.Body.AngularDamping = 5;
            this.Body.Restitution = 0.5f;
            this.Body.FixedRotation = true;

            this.Body.CollisionCategories = CollisionCategory.Items;
            this.Body.CollidesWith = DefaultCollidesWith;

            // Every contact this body makes runs OnCollision, which derived types may override.
            this.Body.OnCollision += this.OnCollision;

            this.Type = type;
            this.PowerUpDetail = PowerUpDetails.Get(this.Type);
        }

        /// <summary>
        /// In Farseer, returning false from OnCollision cancels the contact's physical response, so
        /// a player passes through; fixtureB is taken as the other body's fixture.
        /// </summary>
        protected virtual bool OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
        {
            bool isPlayer = fixtureB.Body.UserData is Player;
            return !isPlayer;
        }

        /// <summary>
        /// Predicate matching fixtures in the Walls or Doors categories, the same test as the
        /// thrown mask.
        /// </summary>
        public static readonly Func<Fixture, bool> CanCollideWithWhenThrownFunc = fixture => (fixture.CollisionCategories & CollidesWithWhenThrown) != 0;
    }
}
