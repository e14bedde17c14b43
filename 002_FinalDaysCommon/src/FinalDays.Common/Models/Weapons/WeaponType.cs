/*
 * Weapon ids starting at 1, so the default value 0 names no weapon.
 */
namespace FinalDays.Common.Models.Weapons
{
    public enum WeaponType
    {
        Standard = 1,
        RapidFire,
        PowerShot,
        SpreadShot,
        HeavyAuto,
        HighEx,
        SpreadAuto,
        HotShot
    }
}
