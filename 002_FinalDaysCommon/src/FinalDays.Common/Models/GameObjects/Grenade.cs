/*
 * Grenades are small bouncy dynamic circles in their own collision category that by default
 * collide only with walls and doors. Update adds a countdown on top of the base update: once
 * BeepInterval is above zero, each due beep shortens the interval and schedules the next, and
 * derived types react by overriding Beep.
 */
using System;

using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects
{
    public class Grenade : GameObject
    {
        protected const Category DefaultCollidesWith = CollisionCategory.Walls | CollisionCategory.Doors;
        /// <summary>
        /// Protected mask that also includes Objects; this class itself only applies
        /// DefaultCollidesWith.
        /// </summary>
        protected const Category CollidesWithWhenLanded = CollisionCategory.Walls | CollisionCategory.Objects | CollisionCategory.Doors;

        public const float StartingBeepInterval = 1;

        private static readonly Shape Shape = new CircleShape(radius: 4f / 32, density: 10);

        /// <summary>
        /// Starts at 0, which leaves beeping off until it is set, for example to
        /// StartingBeepInterval.
        /// </summary>
        public float BeepInterval;

        public override ObjectType ObjectType => ObjectType.Grenade;
        
        public float NextBeepDueIn { get; protected set; }

        protected Grenade(World world, Vector2 position, float rotation)
            : base(world)
        {
            this.Body = new Body(world, position, rotation, BodyType.Dynamic, this);
            this.Body.CreateFixture(Shape, this);

            this.Body.LinearDamping = 5;
            this.Body.AngularDamping = 5;
            this.Body.Restitution = 0.5f;

            this.Body.CollisionCategories = CollisionCategory.Grenades;
            this.Body.CollidesWith = DefaultCollidesWith;
        }
        
        public override void Update()
        {
            base.Update();

            // Each beep multiplies the interval by 0.9 with a floor of 0.33: from 1 it goes 0.9,
            // 0.81, 0.729 and hits the floor on the eleventh beep. Adding to NextBeepDueIn instead
            // of resetting it carries any lateness into the next wait, and at most one beep fires
            // per Update.
            if (this.IsEnabled && this.BeepInterval > 0 && this.NextBeepDueIn <= 0)
            {
                this.BeepInterval = Math.Max(this.BeepInterval * 0.9f, 0.33f);
                this.NextBeepDueIn += this.BeepInterval;

                this.Beep();
            }
        }

        protected virtual void Beep()
        { }
        
        /// <summary>
        /// Predicate matching fixtures in the Walls or Doors categories, the same test as the
        /// default mask.
        /// </summary>
        public static readonly Func<Fixture, bool> CanCollideWithFunc = fixture => (fixture.CollisionCategories & DefaultCollidesWith) != 0;
    }
}
