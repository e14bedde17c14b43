/*
 * Plain settable bag of float settings and one flag, with no logic or checks, so nothing here
 * keeps MinDistance at or below MaxDistance.
 */
namespace FinalDays.Common.Models.GameObjects.Npcs
{
  public class ChargeProperties
  {
    public float MinDistance { get; set; }
    public float MaxDistance { get; set; }

    public float SecondsToBuildUp { get; set; }
    public float BuildUpSpeed { get; set; }

    public float Speed { get; set; }
    public float Duration { get; set; }

    public float KnockbackForce { get; set; }

    public float DamageMultiplier { get; set; }

    public float SecondsBetweenCharges { get; set; }

    public bool HasAttackAnim { get; set; }
  }
}
