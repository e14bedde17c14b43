/*
 * Chooses which power-up an enemy drops so that, over time, each unlocked type's share of all
 * drops tracks its weight divided by the summed weight of unlocked types. DropRate keeps one
 * type's weight, unlock stage, drop count and actual share. DropRateHandler picks at random among
 * the types still at or under their target share, then records the drop and refreshes every share.
 * The shared drop total persists across stages until Reset.
 */
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Server.Services.Missions
{
    internal class DropRate
    {
        public PowerUpType Type { get; }
        public float TargetValue { get; }
        public int StartStage { get; }
        public float ActualRate { get; private set; }
        public int DropCount { get; private set; }

        public DropRate(PowerUpType type, float targetValue, int startStage)
        {
            Type = type;
            TargetValue = targetValue;
            StartStage = startStage;
        }

        /// <summary>
        /// Dividing by a total of 0 yields infinity or NaN under float rules.
        /// </summary>
        public float GetTargetRate(float totalTargetValue) => TargetValue / totalTargetValue;

        public void IncrementDrop() => DropCount++;

        public void UpdateActualRate(int totalDrops)
        {
            // With no drops yet, every rate reads 0 rather than dividing by zero.
            ActualRate = totalDrops > 0 ? (float)DropCount / totalDrops : 0f;
        }

        public void Reset()
        {
            DropCount = 0;
            ActualRate = 0f;
        }
    }

    internal class DropRateHandler
    {
        private readonly StageManager _stageManager;
        private readonly Dictionary<PowerUpType, DropRate> _dropRates;
        private int _totalDrops;

        public DropRateHandler(StageManager stageManager)
        {
            _stageManager = stageManager;
            _dropRates = new Dictionary<PowerUpType, DropRate>();
        }

        public DropRateHandler Add(PowerUpType type, float targetValue, int startStage)
        {
            var dropRate = new DropRate(type, targetValue, startStage);
            // Dictionary.Add throws on a duplicate type. Returning this allows chained Add calls.
            _dropRates.Add(dropRate.Type, dropRate);
            return this;
        }

        public PowerUpType GetNextDrop()
        {
            const string className = "DropRateHandler";

            // Get current stage and unlocked drop rates
            float totalTargetValue = _dropRates.Values
                .Where(r => r.StartStage <= _stageManager.StageNumber)
                .Sum(r => r.TargetValue);
            // The small tolerance keeps a type whose actual share equals its target, up to float
            // rounding, in the pool.
            var availableDrops = _dropRates.Values
                .Where(r => r.StartStage <= _stageManager.StageNumber &&
                       r.ActualRate - r.GetTargetRate(totalTargetValue) < 0.00001f)
                .ToList();

            if (availableDrops.Count == 0)
            {
                Logger.Instance.Error("DropRateHandler has no available drops!");
                Logger.Instance.Debug($"StageNumber={_stageManager.StageNumber}, TotalDrops={_totalDrops}, totalTargetValue={totalTargetValue}");
                foreach (var dropRate in _dropRates.Values)
                {
                    float targetRate = dropRate.GetTargetRate(totalTargetValue);
                    Logger.Instance.Debug($"DropRate>{dropRate.Type}: ActualRate={dropRate.ActualRate}, DropCount={dropRate.DropCount}, " +
                        $"StartStage={dropRate.StartStage}, TargetValue={dropRate.TargetValue}, TargetRate={targetRate}, " +
                        $"isAvailable={dropRate.ActualRate <= targetRate}");
                }

                // Fall back to every unlocked drop, or to every drop when none is unlocked yet
                availableDrops = _dropRates.Values
                    .Where(r => r.StartStage <= _stageManager.StageNumber)
                    .ToList();
                if (availableDrops.Count == 0)
                {
                    availableDrops = _dropRates.Values.ToList();
                    totalTargetValue = availableDrops.Sum(r => r.TargetValue);
                }
            }

            // Selection is weighted by target rate, restricted to the available pool.
            float totalAvailableRate = availableDrops.Sum(r => r.GetTargetRate(totalTargetValue));

            // Select 1 drop from available data
            float randomValue = MyRandom.Instance.NextSingle(totalAvailableRate);
            float accumulatedRate = 0f;
            // Defaults to the last entry in case rounding leaves randomValue at or above the final
            // accumulated rate.
            DropRate selectedDrop = availableDrops.Last();
            foreach (var drop in availableDrops)
            {
                accumulatedRate += drop.GetTargetRate(totalTargetValue);
                if (randomValue < accumulatedRate)
                {
                    selectedDrop = drop;
                    break;
                }
            }
            Logger.Instance.Debug($"{className} selected drop: {selectedDrop.Type}");

            if (selectedDrop.DropCount > 0)
            {
                Drop(selectedDrop);
            }
            else
            {
                while (selectedDrop.ActualRate < selectedDrop.GetTargetRate(totalTargetValue))
                {
                    Drop(selectedDrop);
                }
            }

            // Returns the selected drop
            return selectedDrop.Type;
        }

        private void Drop(DropRate selectedDrop)
        {
            // Saves the drop
            selectedDrop.IncrementDrop();
            _totalDrops++;

            // Update the actual rates just in case
            foreach (var dropRate in _dropRates.Values)
            {
                dropRate.UpdateActualRate(_totalDrops);
            }
        }

        public IEnumerable<PowerUpType> GetUnlockedDrops(int stageNumber)
        {
            // Stage 1 and below report nothing, even for a type whose StartStage is 1.
            if (stageNumber <= 1)
            {
                yield break;
            }

            var unlocked = _dropRates.Values
                .Where(r => r.StartStage == stageNumber)
                .Select(r => r.Type);
            foreach (var u in unlocked)
            {
                yield return u;
            }
        }

        public void Reset()
        {
            Logger.Instance.Debug($"{nameof(DropRateHandler)}.{nameof(Reset)}");

            foreach (var dropRate in _dropRates.Values)
            {
                dropRate.Reset();
            }
            _totalDrops = 0;
        }
    }
}
