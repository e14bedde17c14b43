/*
 * Looks up the fixed NpcDetail for each NpcType from a table that is filled once, the first time
 * the class is used, by calling the matching NpcDetail factory method. Each base kind has tank and
 * mini-boss variants in the table, and some kinds also have a boss variant. Get is the only way to
 * read the table.
 */
using System.Collections.Generic;

namespace FinalDays.Common.Models.GameObjects.Npcs
{
    public static class NpcDetails
    {        
        public const NpcType FirstTankType = NpcType.TankZombie;

        public const NpcType FirstMiniBossType = NpcType.MiniBossDarter;

        public static NpcDetail Get(NpcType type)
        {
            // The dictionary indexer throws KeyNotFoundException for a type that has no entry; it
            // never returns null.
            return _npcDetails[type];
        }
        
        /// <summary>
        /// This collection initializer calls Add for each entry, so a repeated key would throw
        /// while the class is being initialised. The factories run once, and later Get calls return
        /// the stored objects.
        /// </summary>
        private static readonly Dictionary<NpcType, NpcDetail> _npcDetails = new Dictionary<NpcType, NpcDetail>
        {
            { NpcType.Zombie, NpcDetail.CreateZombie() },
            { NpcType.Darter, NpcDetail.CreateDarter() },
            { NpcType.Stalker, NpcDetail.CreateStalker() },
            { NpcType.Bloat, NpcDetail.CreateBloat() },

            { NpcType.TankZombie, NpcDetail.CreateTankZombie() },
            { NpcType.TankDarter, NpcDetail.CreateTankDarter() },
            { NpcType.TankStalker, NpcDetail.CreateTankStalker() },
            { NpcType.TankBloat, NpcDetail.CreateTankBloat() },

            { NpcType.MiniBossZombie, NpcDetail.CreateMiniBossZombie() },
            { NpcType.MiniBossDarter, NpcDetail.CreateMiniBossDarter() },
            { NpcType.MiniBossStalker, NpcDetail.CreateMiniBossStalker() },
            { NpcType.MiniBossBloat, NpcDetail.CreateMiniBossBloat() },

            { NpcType.BossZombie, NpcDetail.CreateBossZombie() },            
            { NpcType.BossStalker, NpcDetail.CreateBossStalker() },
            { NpcType.BossBloat, NpcDetail.CreateBossBloat() }
        };
    }
}
