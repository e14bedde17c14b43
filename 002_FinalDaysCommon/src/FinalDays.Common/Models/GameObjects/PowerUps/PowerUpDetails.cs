/*
 * Serves one shared PowerUpDetail per power-up type and picks drop types from weight tables.
 * NormaliseDropRates rescales a weight map in place so its values sum to 1, which
 * GetRandomDropType's cumulative walk relies on. A pick of RandomAmmo is swapped for a specific
 * type chosen by GetRandomAmmoType.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using System.Collections.Generic;
using System.Linq;

namespace FinalDays.Common.Models.GameObjects.PowerUps
{
  public static class PowerUpDetails
  {
    /// <summary>
    /// Built once when the class is first used, so Get returns the same object on every call;
    /// RandomAmmo has no entry, so Get throws for it.
    /// </summary>
    private static readonly IDictionary<PowerUpType, PowerUpDetail> _powerUpDetails =
      new Dictionary<PowerUpType, PowerUpDetail>
      {
        { PowerUpType.Health, PowerUpDetail.CreateHealth() },
        { PowerUpType.Armour, PowerUpDetail.CreateArmour() },
        { PowerUpType.RapidFire, PowerUpDetail.CreateRapidFire() },
        { PowerUpType.PowerShot, PowerUpDetail.CreatePowerShot() },
        { PowerUpType.SpreadShot, PowerUpDetail.CreateSpreadShot() },
        { PowerUpType.HeavyAuto, PowerUpDetail.CreateHeavyAuto() },
        { PowerUpType.HighEx, PowerUpDetail.CreateHighEx() },
        { PowerUpType.SpreadAuto, PowerUpDetail.CreateSpreadAuto() },
        { PowerUpType.HotShot, PowerUpDetail.CreateHotShot() },
        { PowerUpType.PipeBomb, PowerUpDetail.CreatePipeBomb() },
      };

    public static void NormaliseDropRates(IDictionary<PowerUpType, float> dropRates)
    {
      var sum = dropRates.Sum(kvp => kvp.Value);
      // Keys are copied to a list first, because assigning into the dictionary while enumerating
      // it would throw; for example Health 2 and Armour 6 become 0.25 and 0.75.
      foreach (var key in dropRates.Select(kvp => kvp.Key).ToList())
      {
        dropRates[key] /= sum;
      }
    }

    public static PowerUpDetail Get(PowerUpType type)
    {
      return _powerUpDetails[type];
    }

    public static PowerUpType GetRandomDropType(IDictionary<PowerUpType, float> dropRates)
    {
      var seed = MyRandom.Instance.NextSingle();
      var sum = 0.0f;
      // Walks the running total until the seed falls below it; with Health 0.25 and Armour 0.75,
      // seed 0.6 misses 0.25 and is below 1.0, so Armour is picked.
      foreach (var kvp in dropRates)
      {
        sum += kvp.Value;
        if (seed < sum)
          return kvp.Key == PowerUpType.RandomAmmo ? GetRandomAmmoType() : kvp.Key;
      }
      // Fallback when the seed is not below the final total, for example when the weights sum to
      // less than the seed.
      return PowerUpType.Health;
    }

    private static PowerUpType GetRandomAmmoType()
    {
      // With a Next that returns 0 to 6, this yields whichever PowerUpType members have the values
      // 3 to 9.
      return (PowerUpType) (3 + MyRandom.Instance.Next(7));
    }
  }
}
