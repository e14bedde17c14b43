/*
 * Enemy kinds: the four base types first, then tank, mini-boss and boss variants, with values
 * following declaration order from 0.
 */
namespace FinalDays.Common.Models.GameObjects.Npcs
{
    public enum NpcType
    {
        Zombie,
        Bloat,
        Stalker,
        Darter,
        /// <summary>
        /// The variant groups list the base types in differing orders, so a variant's value cannot
        /// be computed from its base type's value.
        /// </summary>
        TankZombie,
        TankDarter,
        TankStalker,
        TankBloat,
        MiniBossDarter,
        MiniBossStalker,
        MiniBossZombie,
        MiniBossBloat,
        BossStalker,
        BossZombie,
        BossBloat
    }
}
