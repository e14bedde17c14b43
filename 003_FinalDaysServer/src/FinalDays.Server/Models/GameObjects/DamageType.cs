/*
 * Names eight kinds of damage, from bullets and explosions to fire and collisions.
 */
namespace FinalDays.Server.Models.GameObjects
{
    public enum DamageType
    {
        Bullet,
        Shove,
        Hit,
        Explosion,
        PipeBomb,
        Incendiary,
        FireDot,
        Collision
    }
}
