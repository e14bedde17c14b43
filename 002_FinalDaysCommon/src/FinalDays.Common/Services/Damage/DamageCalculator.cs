using System;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Weapons;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.Damage
{
    public static class DamageCalculator
    {
        /// <summary>
        /// Calculates the damage at the distance relative to the weapon's max range.
        /// </summary>
        public static int Calculate(WeaponDetail weapon, float hitDistance)
        {
            float hitDamageCurve = MathF.Pow(weapon.DamageCurveValue, hitDistance - 0.05f - weapon.DamageCurveOffset);
            hitDamageCurve = MathHelper.Clamp(hitDamageCurve, 0f, 1f);
            return System.Convert.ToInt32(weapon.BaseDamage + weapon.AdditionalDamage * hitDamageCurve);
        }
    }
}
