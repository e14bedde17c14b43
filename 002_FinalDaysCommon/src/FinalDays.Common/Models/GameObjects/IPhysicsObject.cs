/*
 * Contract exposing an object's Farseer Body, an enabled flag, and a way to push the object with a
 * knockback force vector.
 */
using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects
{
    public interface IPhysicsObject
    {
        Body Body { get; }
        bool IsEnabled { get; }
        
        void ApplyKnockback(Vector2 force);
    }
}
