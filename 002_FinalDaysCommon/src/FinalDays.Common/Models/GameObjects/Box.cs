/*
 * Builds the physics body for boxes: a dynamic square in the Objects category, tagged with the box
 * as user data, with a BoxType fixed at construction and a settable Health that starts at 100.
 */
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects
{
    public abstract class Box : GameObject
    {
        private static readonly float HalfWidth = 15.5f / 32;

        public override ObjectType ObjectType => ObjectType.Box;
        
        public BoxType BoxType { get; }
        public int Health { get; set; }

        /// <summary>
        /// CreateRectangle takes half extents, so the square is 0.96875 units per side; at density
        /// 5 its mass is about 4.7.
        /// </summary>
        private static readonly Shape Shape = new PolygonShape(PolygonTools.CreateRectangle(HalfWidth, HalfWidth), density: 5);

        protected Box(World world, Vector2 position, float rotation, BoxType boxType)
            : base(world)
        {
            this.BoxType = boxType;

            this.Body = new Body(world, position, rotation, BodyType.Dynamic, this);
            this.Body.CreateFixture(Shape, this);

            this.Body.LinearDamping = 5;
            this.Body.AngularDamping = 5;

            this.Body.CollisionCategories = CollisionCategory.Objects;

            // Health is a plain counter here; nothing in this class clamps it or reacts when it
            // reaches zero.
            this.Health = 100;
        }
    }
}
