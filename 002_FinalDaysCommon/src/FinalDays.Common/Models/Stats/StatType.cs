/*
 * Tracked statistic ids from 1 to 15, including total kills per weapon plus barrels, pipe bombs
 * and shoves.
 */
namespace FinalDays.Common.Models.Stats
{
    public enum StatType
    {
        MaxSinglePipeBombKills = 1,
        MaxSingleBarrelKills,
        TotalKills,
        TotalKillsStandard,
        /// <summary>
        /// The per-weapon kill stats follow WeaponType order at an offset of 3, so
        /// TotalKillsRapidFire (5) is WeaponType.RapidFire (2) plus 3.
        /// </summary>
        TotalKillsRapidFire,
        TotalKillsPowerShot,
        TotalKillsSpreadShot,
        TotalKillsHeavyAuto,
        TotalKillsHighEx,
        TotalKillsSpreadAuto,
        TotalKillsHotShot,
        TotalKillsBarrels,
        TotalKillsPipeBombs,
        TotalKillsShove,
        MaxSingleHotShotIgnitions
    }
}
