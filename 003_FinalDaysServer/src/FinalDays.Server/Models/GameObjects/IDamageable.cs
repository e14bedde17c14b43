/*
 * Lets a game object take damage described by one DamageDetail argument.
 */
namespace FinalDays.Server.Models.GameObjects
{
    interface IDamageable
    {
        void Damage(DamageDetail damageDetail);
    }
}
