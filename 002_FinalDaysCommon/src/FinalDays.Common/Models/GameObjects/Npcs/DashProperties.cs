/*
 * Mutable float settings with no logic; unset values stay zero, and any check that MinDistance is
 * at most MaxDistance must happen where they are read.
 */
namespace FinalDays.Common.Models.GameObjects.Npcs
{
  public class DashProperties
  {
    public float MinDistance { get; set; }
    public float MaxDistance { get; set; }

    public float BuildUpDuration { get; set; }

    public float Speed { get; set; }
    public float Duration { get; set; }

    public float SecondsBetweenAttacks { get; set; }

    public float SecondsBetweenDashes { get; set; }
  }
}
