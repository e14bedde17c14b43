/*
 * Base for NPCs: the physics shape comes from the per-type detail returned by NpcDetails.Get, and
 * the body sits in the NPCs category, colliding with everything outside MaskWalls. Update also
 * clears HasTeleported after a time limit, and the main shape position comes from the detail's
 * shape rather than the body origin.
 */
using System;

using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects.Npcs;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects
{
    public abstract class Npc : GameObject, IShootable, ITargetable
    {
        private readonly DateTime _creationTime;

        public override ObjectType ObjectType => ObjectType.Npc;

        public NpcType Type { get; }
        public NpcDetail NpcDetail { get; }

        public int Health { get; set; }

        public bool HasTeleported { get; set; }
        public bool HasEnraged { get; protected set; }

        protected Npc(World world, Vector2 position, float rotation, NpcType type)
            : base(world)
        {
            this.Type = type;
            this.NpcDetail = NpcDetails.Get(type);

            this.Body = new Body(world, position, rotation, BodyType.Dynamic, this);
            this.Body.CreateFixture(this.NpcDetail.PhysicsShape, this);

            this.Body.LinearDamping = 5;
            this.Body.AngularDamping = 5;

            this.Body.CollisionCategories = CollisionCategory.NPCs;
            this.Body.CollidesWith = ~CollisionCategory.MaskWalls;

            this._creationTime = DateTime.UtcNow;
        }

        public override void Update()
        {
            base.Update();

            if (this.HasTeleported)
            {
                // The two seconds count from construction in wall-clock UTC, not from when
                // HasTeleported was set, so on an NPC older than two seconds the flag clears on
                // the very next Update.
                var timeSpan = DateTime.UtcNow - this._creationTime;
                if (timeSpan.TotalSeconds >= 2)
                {
                    this.HasTeleported = false;
                }
            }
        }

        public override Vector2 GetMainShapePosition()
        {
            return this.NpcDetail.PhysicsShape.GetWorldPosition(this.Body);
        }
    }
}
