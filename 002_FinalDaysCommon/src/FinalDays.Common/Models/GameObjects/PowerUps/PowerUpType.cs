/*
 * Power-up kinds, numbered from Health at 0.
 */
namespace FinalDays.Common.Models.GameObjects.PowerUps
{
    public enum PowerUpType
    {
        Health,
        Armour,
        RandomAmmo,
        /// <summary>
        /// The weapon power-ups use WeaponType's names but sit one higher, so RapidFire is 3 here
        /// and 2 in WeaponType.
        /// </summary>
        RapidFire,
        PowerShot,
        SpreadShot,
        HeavyAuto,
        HighEx,
        SpreadAuto,
        HotShot,
        PipeBomb
    }
}
