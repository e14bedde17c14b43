/*
 * Builds a training dummy as a dynamic elliptical body in the Objects category, tagged with itself
 * as user data and damped like the other objects.
 */
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects
{
    public abstract class TrainingDummy : GameObject, IShootable, ITargetable
    {
        private const int EllipseEdgeCount = 8;

        public override ObjectType ObjectType => ObjectType.TrainingDummy;

        /// <summary>
        /// The ellipse, with x radius 15.5/32 and y radius 8.5/32, is approximated by an 8-edge
        /// polygon, so its long axis lies along the body's local x axis.
        /// </summary>
        private static readonly Shape Shape = new PolygonShape(PolygonTools.CreateEllipse(15.5f / 32, 8.5f / 32, EllipseEdgeCount), density: 9);

        protected TrainingDummy(World physicsWorld, Vector2 position, float rotation)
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
