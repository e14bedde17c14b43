/*
 * Builds the physics body for a barrel: one dynamic circle fixture, heavy damping so it settles
 * quickly after being pushed, and the object collision category.
 */
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects
{
    /// <summary>
    /// Represents a burning barrel that can create a fire damage.
    /// </summary>
    public class BurningBarrel : GameObject
    {
        /// <summary>
        /// Shared by every barrel; Farseer's CircleShape takes radius then density, and the density
        /// feeds the body's mass.
        /// </summary>
        private static readonly Shape Shape = new CircleShape(0.484375f, 7f);

        protected BurningBarrel(World world, Vector2 position, float rotation)
            : base(world)
        {
            Body = new Body(world, position, rotation, BodyType.Dynamic, this);
            Body.CreateFixture(Shape, this);
            Body.LinearDamping = 5f;
            Body.AngularDamping = 5f;
            Body.CollisionCategories = CollisionCategory.Objects;
        }

        public override ObjectType ObjectType => ObjectType.BurningBarrel;

    }
}
