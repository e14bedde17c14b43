/*
 * Byte-backed kinds of game object, numbered in declaration order from Player at 0 to
 * BurningBarrel at 9.
 */
namespace FinalDays.Common.Definitions
{
    public enum ObjectType : byte
    {
        Player,
        Box,
        PowerUp,
        Npc,
        Door,
        Barrel,
        TrainingDummy,
        Grenade,
        TankTrap,
        BurningBarrel
    }
}
