/*
 * Fixed codes 289, 290 and 291 for three map object kinds; the values are explicit, so reordering
 * members does not change them.
 */
namespace FinalDays.Common.Services.Map
{
    public enum MapObjectType
    {
        TrainingDummy = 289,

        TankTrap = 290,

        BurningBarrel = 291
    }
}
