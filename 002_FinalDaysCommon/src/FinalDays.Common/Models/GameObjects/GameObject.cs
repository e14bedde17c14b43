/*
 * Base for every physics-backed game object: subclasses create its Farseer body in their
 * constructors, and this class keeps the body's enabled state and a decaying knockback velocity in
 * step with the object. Update must run each tick; it copies IsEnabled onto the body and then
 * applies any pending knockback. Removal has two stages: Remove or Kill only flag and disable the
 * object, while Dispose takes the body out of the physics world. Helper methods measure angles,
 * distances and contacts from the body's current position.
 */
using System;

using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FarseerPhysics.Factories;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;

using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects
{
    public abstract class GameObject : IPhysicsObject, IDisposable
    {
        public abstract ObjectType ObjectType { get; }
        
        protected World PhysicsWorld { get; }

        public int Id { get; protected set; }
        
        public Body Body { get; protected set; }

        public bool IsRemoved { get; private set; }
        public bool WasKilled { get; private set; }
        
        public bool IsMapObject { get; set; }

        public Vector2? LastValidPosition { get; set; }
        public bool CannotBeRectified { get; set; }

        public bool IsEnabled { get; set; }

        public Vector2? KnockbackForce { get; private set; }
        
        protected GameObject(World physicsWorld)
        {
            this.PhysicsWorld = physicsWorld;
            this.IsEnabled = true;
        }

        /// <summary>
        /// Body.Enabled follows IsEnabled only here, so a change to IsEnabled reaches the physics
        /// body on the next Update; ForceEnable applies it at once.
        /// </summary>
        public virtual void Update()
        {
            this.Body.Enabled = this.IsEnabled;

            this.ApplyKnockback();
        }

        /// <summary>
        /// Applies the pending knockback once per call and then decays it by 10%; a disabled object
        /// drops the knockback instead of keeping it for later.
        /// </summary>
        private void ApplyKnockback()
        {
            if (this.KnockbackForce == null)
            {
                return;
            }

            if (!this.IsEnabled)
            {
                this.KnockbackForce = null;
                return;
            }

            this.Body.ApplyConstantLinearVelocity(this.KnockbackForce.Value);

            this.KnockbackForce *= 0.9f;
            // Squared length below 0.01 means length below 0.1; a knockback of (1, 0) is applied
            // 22 times, from 1 down to about 0.109, before it is cleared.
            if (this.KnockbackForce.Value.LengthSquared() < 0.01f)
            {
                this.KnockbackForce = null;
            }
        }

        public void ForceEnable(bool isEnabled)
        {
            this.IsEnabled = isEnabled;
            this.Body.Enabled = isEnabled;
        }

        /// <summary>
        /// A second call has no further effect; the body stays in the physics world until Dispose.
        /// </summary>
        public void Remove()
        {
            if (this.IsRemoved)
            {
                return;
            }

            this.IsRemoved = true;
            this.IsEnabled = false;
        }

        /// <summary>
        /// WasKilled is set even when the object was already removed, so it distinguishes a kill
        /// from a plain removal.
        /// </summary>
        public virtual void Kill()
        {
            this.WasKilled = true;
            this.Remove();
        }

        /// <summary>
        /// Dividing by the body's mass makes heavier objects move less, e.g. force (10, 0) on mass
        /// 5 gives (2, 0); hits that land before the decay finishes add together.
        /// </summary>
        public virtual void ApplyKnockback(Vector2 force)
        {
            var knockback = force / this.Body.Mass;

            if (this.KnockbackForce != null)
            {
                this.KnockbackForce += knockback;
            }
            else
            {
                this.KnockbackForce = knockback;
            }
        }

        public void ClearForces()
        {
            this.Body.ResetDynamics();
            // Set to zero rather than null: the next Update applies a zero velocity, scales it and
            // then clears it.
            this.KnockbackForce = Vector2.Zero;
        }

        public float RelativeAngleTo(IPhysicsObject otherObject)
        {
            return this.RelativeAngleTo(otherObject.Body.Position);
        }

        public float RelativeAngleTo(GameObject otherObject)
        {
            return this.RelativeAngleTo(otherObject.Body.Position);
        }

        /// <summary>
        /// Subtracts the body's rotation from the absolute bearing and wraps the result into -π to
        /// π, e.g. an absolute angle of 3π/2 with rotation 0 gives -π/2.
        /// </summary>
        public float RelativeAngleTo(Vector2 position)
        {
            float absoluteAngle = (position - this.Body.Position).VectorToAngle();
            return MathHelper.WrapAngle(absoluteAngle - this.Body.Rotation);
        }
        
        public float DistanceTo(GameObject otherObject)
        {
            return Vector2.Distance(this.Body.Position, otherObject.Body.Position);
        }

        public float DistanceTo(Vector2 position)
        {
            return Vector2.Distance(this.Body.Position, position);
        }

        public float DistanceTo(ref Vector2 position)
        {
            return Vector2.Distance(this.Body.Position, position);
        }
        
        public float SquaredDistanceTo(GameObject otherObject)
        {
            return Vector2.DistanceSquared(this.Body.Position, otherObject.Body.Position);
        }

        /// <summary>
        /// Squared distances skip the square root but keep the same ordering, so they serve for
        /// comparing which object is nearer.
        /// </summary>
        public float SquaredDistanceTo(Vector2 position)
        {
            return Vector2.DistanceSquared(this.Body.Position, position);
        }

        public float SquaredDistanceTo(ref Vector2 position)
        {
            return Vector2.DistanceSquared(this.Body.Position, position);
        }

        /// <summary>
        /// Matches on the other body's UserData, which works because subclasses create their bodies
        /// with the object itself as user data.
        /// </summary>
        public bool IsContacting(GameObject otherObject)
        {
            foreach (var contact in this.Body.ContactList.GetEnumerator())
            {
                var otherBody = contact.Other;
                if (otherBody.UserData == otherObject)
                {
                    return true;
                }
            }

            return false;
        }

        public virtual Vector2 GetMainShapePosition()
        {
            return this.Body.Position;
        }

        /// <summary>
        /// Disables the object and its body, then removes the body from the physics world.
        /// </summary>
        public virtual void Dispose()
        {
            this.IsEnabled = false;
            this.Body.Enabled = false;
            this.PhysicsWorld.RemoveBody(this.Body);
        }
    }
}
