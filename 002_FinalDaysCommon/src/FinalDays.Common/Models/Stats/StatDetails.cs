/*
 * Fixed table from StatType to StatDetail, built once when the class is first used. Get is for
 * lookups that must succeed, and Find is for types that might not be listed. Per-event maximums
 * are marked AbsoluteIncrementOnly, and running kill totals are marked RelativeIncrementOnly.
 */
using System.Collections.Generic;

namespace FinalDays.Common.Models.Stats
{
    public static class StatDetails
    {
        public static StatDetail Get(StatType type)
        {
            // Throws KeyNotFoundException for a type that has no entry.
            return _statDetails[type];
        }

        /// <summary>
        /// Returns null instead of throwing when the type has no entry, so callers must check the
        /// result.
        /// </summary>
        public static StatDetail Find(StatType type)
        {
            StatDetail statDetail;

            if (!_statDetails.TryGetValue(type, out statDetail))
            {
                return null;
            }

            return statDetail;
        }

        /// <summary>
        /// Index-initialiser syntax assigns by key, so a repeated key would silently replace the
        /// earlier entry rather than throw.
        /// </summary>
        private static readonly Dictionary<StatType, StatDetail> _statDetails = new Dictionary<StatType, StatDetail>
        {
            [StatType.MaxSinglePipeBombKills] = new StatDetail("STAT_MaxSinglePipeBombKills", StatValueType.AbsoluteIncrementOnly),
            [StatType.MaxSingleBarrelKills] = new StatDetail("STAT_MaxSingleBarrelKills", StatValueType.AbsoluteIncrementOnly),
            [StatType.TotalKills] = new StatDetail("STAT_TotalKills", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsStandard] = new StatDetail("STAT_TotalKills_Standard", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsRapidFire] = new StatDetail("STAT_TotalKills_RapidFire", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsPowerShot] = new StatDetail("STAT_TotalKills_PowerShot", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsSpreadShot] = new StatDetail("STAT_TotalKills_SpreadShot", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsHeavyAuto] = new StatDetail("STAT_TotalKills_HeavyAuto", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsHighEx] = new StatDetail("STAT_TotalKills_HighEx", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsSpreadAuto] = new StatDetail("STAT_TotalKills_SpreadAuto", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsHotShot] = new StatDetail("STAT_TotalKills_HotShot", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsBarrels] = new StatDetail("STAT_TotalKills_Barrels", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsPipeBombs] = new StatDetail("STAT_TotalKills_PipeBombs", StatValueType.RelativeIncrementOnly),
            [StatType.TotalKillsShove] = new StatDetail("STAT_TotalKills_Shove", StatValueType.RelativeIncrementOnly),
            [StatType.MaxSingleHotShotIgnitions] = new StatDetail("STAT_MaxSingleHotShotIgnitions", StatValueType.AbsoluteIncrementOnly)
        };
    }
}
