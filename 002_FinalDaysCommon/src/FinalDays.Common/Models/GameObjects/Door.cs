/*
 * Models a sliding door as a dynamic body tied to a wall body by a motorised prismatic joint, so
 * the motor slides it along one axis between two limits. The joint's motor speed is the door's
 * state: its sign tells whether the door is opening, and callers change it through MotorSpeed or
 * SetMotorDirection. Subclasses supply Interact, and knockback requests are ignored.
 */
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Joints;
using FarseerPhysics.Factories;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects
{
    public abstract class Door : GameObject, IMotorised, IInteractable, ILightOccluder, ISoundOccluder, IShootable
    {
        protected const float Width = 0.6f;
        protected const float HalfWidth = Width / 2;

        private static readonly Shape Shape = new PolygonShape(PolygonTools.CreateRectangle(HalfWidth, 0.5f), density: 0);

        public override ObjectType ObjectType => ObjectType.Door;
        
        public Body Wall { get; }
        
        public PrismaticJoint Joint { get; }

        public Point MapPosition { get; }
        
        public float MotorSpeed
        {
            get { return this.Joint.MotorSpeed; }
            set { this.Joint.MotorSpeed = value; }
        }

        /// <summary>
        /// The joint starts at speed 2.5, so a new door reports not opening and is driven toward
        /// the upper limit; a negative speed drives it toward the lower limit.
        /// </summary>
        public bool IsOpening => this.MotorSpeed < 0;

        protected Door(World physicsWorld, Body wall, Vector2 position, Vector2 axis)
            : base(physicsWorld)
        {
            this.Wall = wall;

            this.Body = new Body(physicsWorld, position, axis.VectorToAngle(), BodyType.Dynamic, this);
            this.Body.CreateFixture(Shape, this);

            this.Body.LinearDamping = 5;
            this.Body.AngularDamping = 5;

            this.Body.CollisionCategories = CollisionCategory.Doors;
            // The door ignores fixtures in the Walls and Doors categories, so it never collides
            // with the wall it slides along or with other doors.
            this.Body.CollidesWith = ~(CollisionCategory.Walls | CollisionCategory.Doors);

            this.Joint = JointFactory.CreatePrismaticJoint(physicsWorld, wall, this.Body, Vector2.Zero, axis, false);
            this.Joint.LimitEnabled = true;
            // Translation along the axis is held between 0 and 1 units, and the motor pushes with
            // a force of at most 100.
            this.Joint.SetLimits(0, 1);
            this.Joint.MotorEnabled = true;
            this.Joint.MaxMotorForce = 100;
            this.Joint.MotorSpeed = 2.5f;
            
            // The map cell is one axis step from the wall's position, e.g. a wall at (3, 4) with
            // axis (1, 0) gives (4, 4) before conversion to a Point.
            this.MapPosition = (this.Wall.Position + this.Joint.Axis).ToPoint();
        }

        public void SetMotorDirection(bool isReversed)
        {
            this.Joint.SetMotorDirection(isReversed);
        }

        /// <summary>
        /// Replaces the mass-based knockback in GameObject, so knockback never moves the door along
        /// or off its joint.
        /// </summary>
        public override void ApplyKnockback(Vector2 force)
        {
            // do nothing
        }

        public abstract void Interact(GameObject interacter);
    }
}
