/*
 * Immutable display data for one power-up kind: long and short names, a sprite key, a tint and a
 * demo flag. Both constructors are private, so instances come only from the static factories, and
 * each factory call returns a new object; PowerUpDetails calls every factory once to fill its
 * shared table. Kinds built with the shorter constructor reuse their long name as ShortName, and
 * IsInDemo stays false unless a factory passes true.
 */
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.GameObjects.PowerUps
{
  public class PowerUpDetail
  {
    public string Name { get; }
    public string ShortName { get; }
    public string SpriteName { get; }

    public Color Color { get; }

    public bool IsInDemo { get; }

    /// <summary>
    /// Passes name as both Name and ShortName, for example "First Aid Kit" for both on health.
    /// </summary>
    private PowerUpDetail(string name, string spriteName, Color color, bool isInDemo = false)
      : this(name, name, spriteName, color, isInDemo) { }

    private PowerUpDetail(string name, string shortName, string spriteName, Color color, bool isInDemo = false)
    {
      Name = name;
      ShortName = shortName;
      SpriteName = spriteName;
      Color = color;
      IsInDemo = isInDemo;
    }

    public static PowerUpDetail CreateHealth()
    {
      // The second argument here is the sprite name, "health", not a short name.
      return new PowerUpDetail("First Aid Kit", "health", new Color(255, 25, 25), true);
    }

    public static PowerUpDetail CreateArmour()
    {
      return new PowerUpDetail("Armor", "armour", new Color(0, 47, 255), true);
    }

    public static PowerUpDetail CreateRapidFire()
    {
      // The two-name form gives a separate ShortName, for example "Rapid Fire" against "Rapid Fire
      // Ammo".
      return new PowerUpDetail("Rapid Fire Ammo", "Rapid Fire", "rapidfire", new Color(120, 213, 175), true);
    }

    public static PowerUpDetail CreatePowerShot()
    {
      return new PowerUpDetail("Power Shot Ammo", "Power Shot", "powershot", new Color(243, 143, 24), true);
    }

    public static PowerUpDetail CreateSpreadShot()
    {
      return new PowerUpDetail("Spread Shot Ammo", "Spread Shot", "spreadshot", new Color(194, 178, 128), true);
    }

    public static PowerUpDetail CreateHeavyAuto()
    {
      // From here on the factories leave IsInDemo false.
      return new PowerUpDetail("Heavy Auto Ammo", "Heavy Auto", "heavyauto", new Color(204, 68, 35));
    }

    public static PowerUpDetail CreateHighEx()
    {
      return new PowerUpDetail("High-Ex Ammo", "High-Ex", "highex", new Color(243, 71, 24));
    }

    public static PowerUpDetail CreateSpreadAuto()
    {
      return new PowerUpDetail("Spread Auto Ammo", "Spread Auto", "spreadauto", new Color(127, 159, 193));
    }

    public static PowerUpDetail CreateHotShot()
    {
      return new PowerUpDetail("Hot Shot Ammo", "Hot Shot", "hotshot", new Color(243, 200, 24));
    }

    public static PowerUpDetail CreatePipeBomb()
    {
      // Short form again, so ShortName is "Pipe Bomb" and the sprite name is "bomb"; IsInDemo
      // stays false.
      return new PowerUpDetail("Pipe Bomb", "bomb", new Color(243, 143, 24));
    }
  }
}
