/*
 * Ammunition effect classes: Standard 0, Explosive 1 and Incendiary 2.
 */
namespace FinalDays.Common.Models.Weapons
{
    public enum AmmoClass
    {
        Standard,
        Explosive,
        Incendiary
    }
}
