/*
 * Abstract base for a player's physics body and state. The constructor builds a dynamic Farseer
 * body with three fixtures, loads health and armour from the perk, creates an empty ammo inventory
 * and fills a per-power-up pickup rule table whose lambdas read live state. Move turns the current
 * input flags into a direction and speed and applies them to the body. The reset methods restore
 * vitals, counters and weapons. The collision helpers nudge the body to a target distance and cap
 * a dragged object's mass, keeping the original in a field that the restore call reads back, so
 * cap must come before restore.
 */
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Perks;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services.Logging;
using Hsluv;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace FinalDays.Common.Models.GameObjects
{
  public abstract class Player : GameObject
  {
    protected const float Radius = 0.46875f;
    public const float WalkSpeed = 2.5f;
    public const float RotationSpeed = MathHelper.Pi / 12f;
    /// <summary>
    /// (2 &lt;&lt; 13) - 1 = 16383, a sentinel that PingString shows as "---".
    /// </summary>
    public const int PingUnavailable = (2 << 13) - 1;

    protected const float ShoveDelay = 0.167f;
    protected const float TotalShoveDuration = 0.4f;
    public const float BaseShoveStunDuration = 1f;
    public const float BaseShoveForce = 15;
    public const int BaseShoveDamage = 10;

    public const float MinDragDistance = 1f / 32f;
    public const float MaxDragDistance = 0.125f;
    private const float DragMassCap = 40;
    /// <summary>
    /// Set by CapDraggedObjectMass only when it lowered a mass; null means RestoreDraggedObjectMass
    /// has nothing to put back.
    /// </summary>
    private float? _originalDragMass;

    public virtual PlayerInputs InputState { get; set; }

    public virtual int Health { get; set; }

    public virtual int Armour { get; set; }

    public PerkDetail PerkDetail { get; }

    public float RunSpeed => PerkDetail.RunSpeed;

    public AmmoInventory AmmoInventory { get; private set; }

    public virtual int WeaponIndex { get; protected set; }

    public AmmoSlot CurrentWeapon => AmmoInventory[WeaponIndex];

    public int PipeBombCount { get; protected set; }

    public int Score { get; set; }

    public float SoloBonus { get; set; }

    public int Kills { get; set; }

    public int Assists { get; set; }

    public int Deaths { get; set; }

    public int Shots { get; set; }

    public int Hits { get; set; }

    public int Misses => Shots - Hits;

    /// <summary>
    /// Percentage of shots that hit, for example 3 hits of 4 shots gives 75; zero or negative Shots
    /// yields 0 instead of dividing by zero.
    /// </summary>
    public float Accuracy { get { return Shots <= 0 ? 0 : (float) Hits / Shots * 100; } }

    /// <summary>
    /// One decimal place, for example "75.0%".
    /// </summary>
    public string AccuracyString { get { return $"{Accuracy.ToString("0.0")}%"; } }

    public virtual float CanSpawnIn { get; set; }

    public virtual string Name { get; set; }

    public virtual int Ping { get; set; }

    public virtual int Jitter { get; set; }

    /// <summary>
    /// For example Ping 45 and Jitter 3 give "45±3ms".
    /// </summary>
    public string PingString { get { return Ping == PingUnavailable ? "---" : $"{Ping.ToString()}±{Jitter.ToString()}ms"; } }

    /// <summary>
    /// Twenty-two entries indexed by ColorIndex; ContrastColors holds the matching contrast color
    /// at the same index.
    /// </summary>
    public static readonly Color[] Colors = {
      new Color(34, 34, 34), new Color(242, 243, 244), new Color(243, 195, 0),
      new Color(135, 86, 146), new Color(243, 132, 0), new Color(161, 202, 241),
      new Color(190, 0, 50), new Color(194, 178, 128), new Color(132, 132, 130),
      new Color(0, 136, 86), new Color(230, 143, 172), new Color(0, 103, 165),
      new Color(249, 147, 121), new Color(96, 78, 151), new Color(246, 166, 0),
      new Color(179, 68, 108), new Color(220, 211, 0), new Color(136, 45, 23),
      new Color(141, 182, 0), new Color(153, 101, 21), new Color(226, 88, 34),
      new Color(43, 61, 38),
    };
    private static readonly Color[] ContrastColors;

    #region Definitions

    /// <summary>
    /// Maps each weapon type to its AmmoInventory index; index 0 belongs to none of these types,
    /// while WeaponIndex resets to 0.
    /// </summary>
    protected static readonly IDictionary<WeaponType, int> AmmoSlots = new Dictionary<WeaponType, int>
    {
      {WeaponType.RapidFire, 1},
      {WeaponType.SpreadShot, 2},
      {WeaponType.PowerShot, 3},
      {WeaponType.HeavyAuto, 4},
      {WeaponType.SpreadAuto, 5},
      {WeaponType.HighEx, 6},
      {WeaponType.HotShot, 7},
    };
    /// <summary>
    /// Filled in the constructor; a power-up type with no entry makes CanPickUpPowerUp's lookup
    /// throw KeyNotFoundException.
    /// </summary>
    protected readonly Dictionary<PowerUpType, Func<PowerUp, bool>> CanPickUpPowerUpStrategy;

    /// <summary>
    /// Created first in the constructor, so it becomes FixtureList[0], which SeparateFrom measures
    /// from; GetMainShapePosition also uses its offset.
    /// </summary>
    protected static readonly CircleShape MainBodyShape = new CircleShape(Radius, 1.4f)
    {
      Position = new Vector2(0, -0.25f)
    };
    /// <summary>
    /// Density 0 quad ahead of the body on negative Y, given collisions with walls only.
    /// </summary>
    private static readonly Shape ArmsShape = new PolygonShape(new FarseerPhysics.Common.Vertices(new[] {
      new Vector2(-0.3f, -0.6f), new Vector2(0.3f, -0.6f), new Vector2(0.1f, -0.9f), new Vector2(-0.1f, -0.9f)
    }), 0);
    /// <summary>
    /// Density 0 circle of radius 0.6 centred ahead of the body, used as a sensor.
    /// </summary>
    private static readonly Shape SensorShape = new CircleShape(0.6f, 0)
    {
      Position = new Vector2(0, -0.9f)
    };

    /// <summary>
    /// Builds ContrastColors once, keeping each color's HSLuv hue and saturation but moving its
    /// lightness to the opposite end of the scale.
    /// </summary>
    static Player()
    {

      ContrastColors = new Color[Colors.Length];
      for (int i = 0; i < Colors.Length; ++i)
      {
        // Channels map to bucket centres, (c + 0.5) / 256, before conversion.
        var hsluv = HsluvConverter.RgbToHsluv(new double[] {
          (Colors[i].R + 0.5d) / 256,
          (Colors[i].G + 0.5d) / 256,
          (Colors[i].B + 0.5d) / 256
        });
        // Lightness below 50 maps into 90 to 95, otherwise into 5 to 10, for example L 20 gives 95
        // - 30 / 50 * 5 = 92 and L 80 gives 5 + 30 / 50 * 5 = 8.
        hsluv[2] = hsluv[2] < 50 ? 95 - (50 - hsluv[2]) / 50 * 5 :
                                        5 + (hsluv[2] - 50) / 50 * 5;
        var rgb = HsluvConverter.HsluvToRgb(hsluv);
        ContrastColors[i] = new Color((int) (rgb[0] * 256), (int) (rgb[1] * 256), (int) (rgb[2] * 256));
      }
    }

    #endregion

    #region Initialisation

    protected Player(World world, Vector2 position, float rotation, PerkType perkType)
      : base(world)
    {
      Body = new Body(world, position, rotation, BodyType.Dynamic, this);
      Body.CreateFixture(MainBodyShape, this);
      // Damping slows the body once Move stops applying velocity; FixedRotation keeps contacts
      // from spinning it.
      Body.LinearDamping = 5;
      Body.AngularDamping = 5;
      Body.FixedRotation = true;
      Body.CollisionCategories = CollisionCategory.Players;
      // Everything except Players, so two players' main circles never collide with each other.
      Body.CollidesWith = ~Body.CollisionCategories;

      var fixture = Body.CreateFixture(ArmsShape);
      fixture.CollisionCategories = CollisionCategory.Players;
      fixture.CollidesWith = CollisionCategory.Walls;

      // As a sensor it reports overlaps without pushing anything.
      var sensor = Body.CreateFixture(SensorShape);
      sensor.IsSensor = true;
      sensor.CollidesWith = CollisionCategory.Walls | CollisionCategory.Players | CollisionCategory.Objects | CollisionCategory.Doors;

      // PerkDetail must be set before Health, Armour and the pickup lambdas, which all read it.
      PerkDetail = PerkDetails.Get(perkType);
      Health = PerkDetail.MaxHealth;
      Armour = PerkDetail.StartingArmour;
      InitialiseWeapons();

      // Each lambda captures this and is evaluated at pickup time, for example Health only while
      // below MaxHealth and PipeBomb only while the count is zero.
      CanPickUpPowerUpStrategy = new Dictionary<PowerUpType, Func<PowerUp, bool>>
      {
        { PowerUpType.Health, powerUp => Health < PerkDetail.MaxHealth },
        { PowerUpType.Armour, powerUp => Armour < PerkDetail.MaxArmour },
        { PowerUpType.RapidFire, powerUp => CanPickUpWeapon(WeaponType.RapidFire) },
        { PowerUpType.PowerShot, powerUp => CanPickUpWeapon(WeaponType.PowerShot) },
        { PowerUpType.SpreadShot, powerUp => CanPickUpWeapon(WeaponType.SpreadShot) },
        { PowerUpType.HeavyAuto, powerUp => CanPickUpWeapon(WeaponType.HeavyAuto) },
        { PowerUpType.HighEx, powerUp => CanPickUpWeapon(WeaponType.HighEx) },
        { PowerUpType.SpreadAuto, powerUp => CanPickUpWeapon(WeaponType.SpreadAuto) },
        { PowerUpType.HotShot, powerUp => CanPickUpWeapon(WeaponType.HotShot) },
        { PowerUpType.PipeBomb, powerUp => PipeBombCount == 0 },
      };
    }

    private void InitialiseWeapons()
    {
      AmmoInventory = new AmmoInventory();
      WeaponIndex = 0;
    }

    #endregion

    public abstract bool IsDragging { get; }
    public override ObjectType ObjectType => ObjectType.Player;

    #region Misc

    public void Move()
    {
      // With no direction pressed no velocity is applied and damping alone slows the body.
      var movement = GetMovementFromInputs(InputState);
      if (movement != Vector2.Zero)
        Body.ApplyConstantLinearVelocity(movement * GetSpeedFromInputs(InputState, movement));
    }

    /// <summary>
    /// Opposite flags cancel, for example Up plus Down gives Y 0; any other result becomes a unit
    /// vector.
    /// </summary>
    private Vector2 GetMovementFromInputs(PlayerInputs inputState)
    {
      var result = Vector2.Zero;
      if (inputState.FastHasFlag(PlayerInputs.MoveUp))
        --result.Y;
      if (inputState.FastHasFlag(PlayerInputs.MoveDown))
        ++result.Y;
      if (inputState.FastHasFlag(PlayerInputs.MoveLeft))
        --result.X;
      if (inputState.FastHasFlag(PlayerInputs.MoveRight))
        ++result.X;
      if (result != Vector2.Zero)
      {
        if (inputState.FastHasFlag(PlayerInputs.AlternateMove))
        {
          // AlternateMove treats the pressed direction as an angle relative to the body's facing
          // and rotates it by Body.Rotation.
          result = MyMath.AngleToVector(Body.Rotation + MyMath.VectorToAngle(result), 1f);
        }
        else
        {
          // Keeps diagonals from being faster, for example (1, 1) becomes about (0.707, 0.707).
          result.Normalize();
        }
      }
      return result;
    }

    protected float GetSpeedFromInputs(PlayerInputs inputState, Vector2 movement)
    {
      if (inputState.FastHasFlag(PlayerInputs.Run))
      {
        // WrapAngle keeps the difference within plus or minus pi, so facings on either side of the
        // wrap point compare correctly.
        var angleDiff = Math.Abs(MathHelper.WrapAngle(MyMath.VectorToAngle(movement) - Body.Rotation));
        // Within 45 degrees of facing adds 0.75, beyond 135 degrees subtracts 0.75, for example
        // RunSpeed 4 gives 4.75 forward, 4 sideways and 3.25 backward; walking is always 2.5.
        var speedModifier = angleDiff < MathHelper.Pi / 4 ? 0.75f
                          : angleDiff > 3 * MathHelper.Pi / 4 ? -0.75f : 0;
        return RunSpeed + speedModifier;
      }
      return WalkSpeed;
    }

    public void ResetAll(IEnumerable<WeaponType> startWeapons)
    {
      ResetVitals();
      ResetStats();
      ResetWeapons(startWeapons);
    }

    public void ResetVitals()
    {
      Health = PerkDetail.MaxHealth;
      // Armour returns to StartingArmour, not MaxArmour.
      Armour = PerkDetail.StartingArmour;
    }

    public void ResetStats()
    {
      Score = 0;
      Kills = 0;
      Assists = 0;
      Deaths = 0;
      Shots = 0;
      Hits = 0;
    }

    public virtual void ResetWeapons(IEnumerable<WeaponType> weapons)
    {
      WeaponIndex = 0;
      // Reloads the slot at index 0 before AmmoInventory.Reset runs, so it acts on the pre-reset
      // inventory.
      CurrentWeapon.Reload();

      AmmoInventory.Reset();
      PipeBombCount = 0;
      // A null list leaves the inventory as Reset leaves it, with no weapons granted.
      if (weapons != null)
      {
        foreach (var weaponType in weapons)
        {
          // Types without a slot are logged and skipped instead of aborting the loop.
          if (!AmmoSlots.ContainsKey(weaponType))
          {
            Logger.Instance.Warn($"Player.ResetWeapons: Invalid type! ({weaponType})");
            continue;
          }

          var index = AmmoSlots[weaponType];
          // The first occurrence of a type creates its slot and each repeat adds a clip, for
          // example RapidFire twice creates slot 1 and then adds one clip.
          if (AmmoInventory[index] == null)
            AmmoInventory.InitialiseAmmoSlot(index, weaponType);
          else
            AmmoInventory[index].AddAmmoClip();
        }
      }
    }
    #endregion

    #region Colors

    public int ColorIndex
    {
      get { return _colorIndex; }
      // Wraps non-negative values into the palette, for example 25 becomes 3 with 22 colors.
      set { _colorIndex = value % Colors.Length; }
    }
    private int _colorIndex;

    public Color Color { get { return Colors[ColorIndex]; } }
    public Color ContrastColor { get { return ContrastColors[ColorIndex]; } }

    #endregion

    #region Overrides

    #region Collision

    protected float SeparateFrom(GameObject gameObject, Vector2 diff, float targetDistance)
    {
      // Measures between the first fixtures of both bodies, which is the main circle for a player.
      var initialDistance = Body.FixtureList[0].DistanceBetween(gameObject.Body.FixtureList[0]);
      return SeparateFrom(gameObject, diff, initialDistance, targetDistance);
    }

    /// <summary>
    /// Moves the body along diff by the current excess over the target, rescaled to diff's length,
    /// and re-measures until within 0.001, then returns the final distance. A positive excess moves
    /// along diff, so diff must point from this body toward gameObject; for example distance 0.2
    /// and target 0.5 gives a move of 0.3 against diff.
    /// </summary>
    protected float SeparateFrom(GameObject gameObject, Vector2 diff, float initialDistance, float targetDistance)
    {
      var magnitude = diff.Length();
      var distance = initialDistance;

      Logger.Instance.Debug($"Player.SeparateFrom: Initial distance = {distance} (target = {targetDistance})");
      while (Math.Abs(distance - targetDistance) >= 0.001f)
      {
        var targetMagnitude = distance - targetDistance;
        Logger.Instance.Debug($"Player.SeparateFrom: Separate {targetMagnitude}");
        Body.TranslateIgnoringContacts(diff * (targetMagnitude / magnitude));
        distance = Body.FixtureList[0].DistanceBetween(gameObject.Body.FixtureList[0]);
      }
      Logger.Instance.Debug($"Player.SeparateFrom: Final distance = {distance}");
      return distance;
    }

    public virtual bool CanPickUpPowerUp(PowerUp powerUp)
    {
      return CanPickUpPowerUpStrategy[powerUp.Type](powerUp);
    }

    /// <summary>
    /// Below the inventory-wide clip cap any weapon may be picked up, and an existing slot's
    /// MaxClips is raised to one above its current clips. At the cap only an existing slot
    /// qualifies, its MaxClips is frozen at its current count, and pickup is allowed only when
    /// AdditionalAmmo is not a whole number of clips, for example ClipSize 30 with 45 gives true
    /// and with 60 gives false. The check therefore changes MaxClips even when nothing is picked
    /// up.
    /// </summary>
    private bool CanPickUpWeapon(WeaponType type)
    {
      var slot = AmmoInventory[AmmoSlots[type]];
      if (AmmoInventory.TotalClips < AmmoInventory.MaxTotalClips)
      {
        //Allowed to pick up weapons of any type if inventory is below a certain size
        if (slot != null)
          slot.MaxClips = slot.TotalClips + 1;
        return true;
      }
      if (slot == null)
      {
        return false;
      }
      slot.MaxClips = slot.TotalClips;
      return slot.AdditionalAmmo % slot.Detail.ClipSize != 0;
    }

    /// <summary>
    /// Masses above 40 are clamped to 40 and the original stored, for example 100 becomes 40 and
    /// 100 is remembered; otherwise the stored value is cleared so a restore does nothing. Only one
    /// original is held, so pair each call with RestoreDraggedObjectMass on the same object.
    /// </summary>
    protected void CapDraggedObjectMass(GameObject draggedObject)
    {
      if (draggedObject.Body.Mass > DragMassCap)
      {
        _originalDragMass = draggedObject.Body.Mass;
        draggedObject.Body.Mass = DragMassCap;
      }
      else
      {
        _originalDragMass = null;
      }
    }

    protected void RestoreDraggedObjectMass(GameObject draggedObject)
    {
      if (_originalDragMass == null)
      {
        return;
      }
      // Clearing afterwards makes a second restore a no-op.
      draggedObject.Body.Mass = _originalDragMass.GetValueOrDefault();
      _originalDragMass = null;
    }

    public override Vector2 GetMainShapePosition()
    {
      return MainBodyShape.GetWorldPosition(Body);
    }

    #endregion

    #endregion
  }
}
