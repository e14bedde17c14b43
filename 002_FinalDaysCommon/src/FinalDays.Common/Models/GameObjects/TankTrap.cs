/*
 * Builds a tank trap as a heavy dynamic circle in the Objects category, tagged with itself as user
 * data.
 */
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects
{
    public abstract class TankTrap : GameObject
    {
        public override ObjectType ObjectType => ObjectType.TankTrap;
        
        /// <summary>
        /// Radius 11/16 = 0.6875 at density 500 gives a mass of about 742, so a knockback force of
        /// 100 becomes a velocity of only about 0.13.
        /// </summary>
        private static readonly Shape Shape = new CircleShape(radius: 11f / 16, density: 500);

        protected TankTrap(World physicsWorld, Vector2 position, float rotation)
            : base(physicsWorld)
        {
            this.Body = new Body(physicsWorld, position, rotation, BodyType.Dynamic, this);
            this.Body.CreateFixture(Shape, this);

            this.Body.LinearDamping = 5;
            this.Body.AngularDamping = 5;

            this.Body.CollisionCategories = CollisionCategory.Objects;
        }
    }
}
