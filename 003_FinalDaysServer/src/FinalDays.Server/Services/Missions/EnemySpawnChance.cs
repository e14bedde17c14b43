/*
 * Holds one NPC type's spawn weight and its resulting share. CalculateWeight must run before
 * CalculateChance, because the chance divides the stored Weight by the given total.
 */
using System;
using FinalDays.Common.Models.GameObjects.Npcs;

namespace FinalDays.Server.Services.Missions
{
    public class EnemySpawnChance
    {
        private readonly Func<float> _weightCalculator;
        public NpcType Type { get; }
        public float Weight { get; private set; }
        public float Chance { get; private set; }

        public EnemySpawnChance(NpcType type, Func<float> weightCalculator)
        {
            Type = type;
            _weightCalculator = weightCalculator;
        }

        public float CalculateWeight()
        {
            Weight = _weightCalculator();
            return Weight;
        }

        public float CalculateChance(float totalWeight)
        {
            // A total of 0 yields infinity or NaN rather than throwing.
            Chance = Weight / totalWeight;
            return Chance;
        }
    }
}
