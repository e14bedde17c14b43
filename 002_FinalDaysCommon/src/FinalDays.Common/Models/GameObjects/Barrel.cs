/*
 * Builds the physics body shared by every barrel type: a dynamic circle in the Objects category
 * whose body and fixture both carry the barrel as user data, with damping 5 so pushes fade
 * quickly.
 */
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.GameObjects
{
    public abstract class Barrel : GameObject, IShootable, ITargetable
    {
        protected const int IgnitedCountdown = 75;

        public override ObjectType ObjectType => ObjectType.Barrel;

        /// <summary>
        /// Radius 15.5/32 ≈ 0.484 units at density 7 gives a mass of about 5.2, the divisor used
        /// when knockback is applied.
        /// </summary>
        private static readonly Shape Shape = new CircleShape(15.5f / 32, density: 7);

        protected Barrel(World world, Vector2 position, float rotation)
            : base(world)
        {
            this.Body = new Body(world, position, rotation, BodyType.Dynamic, this);
            this.Body.CreateFixture(Shape, this);

            this.Body.LinearDamping = 5;
            this.Body.AngularDamping = 5;

            this.Body.CollisionCategories = CollisionCategory.Objects;
        }
    }
}
