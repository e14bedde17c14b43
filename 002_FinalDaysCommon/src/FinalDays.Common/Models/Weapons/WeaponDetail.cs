using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Stats;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Weapons
{
    /// <summary>
    /// Represents a Weapon.
    /// </summary>
    public class WeaponDetail
    {
        private string _name;

        public WeaponType Type { get; private set; }

        // Workaround for When serializing/deserializing, we also want to update the UpperName property
        public string Name
        {
            get { return _name; }
            // UpperName is derived here so it follows Name whenever Name is set, serializers
            // included. A null Name throws from ToUpper.
            private set
            {
                _name = value;
                UpperName = _name.ToUpper();
            }
        }

        public string UpperName { get; private set; }

        public AmmoClass Class { get; private set; }
        /// <summary>
        /// Anything not Standard counts, so the incendiary Hot Shot is explosive too.
        /// </summary>
        public bool IsExplosive => Class != AmmoClass.Standard;

        public StatType KillStat { get; private set; }

        /// <summary>
        /// How many bullets in the clip?
        /// </summary>
        public int ClipSize { get; private set; }

        /// <summary>
        /// Does this weapon type have infinite ammo?
        /// </summary>
        public bool IsAmmoInfinite { get; private set; }

        /// <summary>
        /// Can this gun be fired automatically?
        /// </summary>
        public bool IsAutomatic { get; private set; }

        /// <summary>
        /// How long to wait until the player can fire another shot after releasing the trigger. (Must be >= 3)
        /// </summary>
        public int FiringDelay { get; private set; }

        /// <summary>
        /// How long to vibrate the controller for.
        /// </summary>
        public int VibrationTime { get; private set; }

        /// <summary>
        /// How much to rotate the camera by after firing this weapon type. (Can be negative)
        /// </summary>
        public float CameraKick { get; private set; }

        /// <summary>
        /// How many projectiles for each shot.
        /// </summary>
        public int ProjectilesPerShot { get; private set; }

        /// <summary>
        /// The damage drop-off curve value. (AKA falloff)
        /// </summary>
        /// <remarks>
        /// The damage is reduced by distance only, controlled by a simple curve.
        /// f(d) = (Damage * 1/(DamageCurveValue * (d^2)))
        /// where <code>d</code> is the distance the projectile has travelled squared.
        /// Set this to 0 to disable the damage having a curve.
        /// </remarks>
        public float DamageCurveValue { get; private set; }

        public float DamageCurveOffset { get; private set; }

        /// <summary>
        /// The damage to apply to a player when this weapon hits them if they are 0 distance away.
        /// </summary>
        public int BaseDamage { get; private set; }

        /// <summary>
        /// The additional damage to apply to a player when this weapon hits them.
        /// </summary>
        public int AdditionalDamage { get; private set; }

        /// <summary>
        /// How much knockback is applied when a player is hit with this weapon.
        /// </summary>
        public float KnockbackForce { get; private set; }

        /// <summary>
        /// How long to stun a player for when this weapon hits them.
        /// </summary>
        public float StunDuration { get; private set; }

        /// <summary>
        /// The minimum accuracy the angle the bullet is fired at is multiplied by.
        /// </summary>
        public float MinInaccuracyFactor { get; private set; }

        /// <summary>
        /// The maximum angle variation the bullet can be fired at.
        /// </summary>
        public float MaxAngleVariation { get; private set; }

        /// <summary>
        /// How inaccurate to make the gun after firing. (Additional factor on top of player's performance modifier)
        /// </summary>
        public float FiringAccuracyPenalty { get; private set; }

        /// <summary>
        /// How quickly to return/respond to the angle variation.
        /// </summary>
        public float InaccuracyFalloffFactor { get; private set; }

        /// <summary>
        /// What ammo level switches the clip to 'green'.
        /// </summary>
        public int GreenClipLevel => ClipSize / 2 + 1;

        /// <summary>
        /// What ammo level switches the clip to 'amber'.
        /// </summary>
        public int AmberClipLevel => ClipSize / 4 + 1;

        /// <summary>
        /// The state of the object that is sent to clients when this weapon is fired.
        /// </summary>
        public ObjectState ObjectState { get; private set; }

        public PowerUpType? AssociatedPowerUp { get; private set; }

        public string IconSpriteName { get; private set; }

        public float TrailWidth { get; private set; }
        public Color TrailColor { get; private set; }

        /// <summary>
        /// Defaults for every weapon; each factory overrides only what differs. Fields not set
        /// here, such as Name, KillStat and IconSpriteName, must come from the factory.
        /// </summary>
        private WeaponDetail()
        {
            // Set defaults first
            Class = AmmoClass.Standard;

            ClipSize = 15;

            IsAmmoInfinite = false;
            IsAutomatic = false;

            FiringDelay = 8;

            VibrationTime = 6;
            CameraKick = 2.5f;

            ProjectilesPerShot = 1;

            DamageCurveValue = 0.0001f;
            DamageCurveOffset = 0f;

            BaseDamage = 20;
            AdditionalDamage = 90;

            KnockbackForce = 1f;

            StunDuration = 0.1f;

            MinInaccuracyFactor = 0;
            // Stored in radians.
            MaxAngleVariation = MathHelper.ToRadians(10f);
            FiringAccuracyPenalty = 0.1f;
            InaccuracyFalloffFactor = 1f;

            ObjectState = ObjectState.PlayerFiredGun;
            AssociatedPowerUp = null;

            TrailWidth = 2.5f;
            TrailColor = new Color(255, 252, 191);
        }

        /// <summary>
        /// The only weapon with infinite ammo and no power-up. It keeps the default clip of 15, so
        /// it is green from 8 rounds and amber from 4.
        /// </summary>
        public static WeaponDetail CreateStandard()
        {
            return new WeaponDetail
            {
                Type = WeaponType.Standard,
                Name = "Standard",
                KillStat = StatType.TotalKillsStandard,


                IsAmmoInfinite = true,
                MinInaccuracyFactor = 0.04f,
                IconSpriteName = "ammo"
            };
        }

        /// <summary>
        /// Fastest automatic: it fires every 5 counts while the trigger is held. A 48-round clip is
        /// green from 25 and amber from 13.
        /// </summary>
        public static WeaponDetail CreateRapidFire()
        {
            return new WeaponDetail
            {
                Type = WeaponType.RapidFire,
                Name = "Rapid Fire",
                KillStat = StatType.TotalKillsRapidFire,


                ClipSize = 48,
                IsAutomatic = true,

                FiringDelay = 5,

                VibrationTime = 4,
                CameraKick = 3.75f,

                BaseDamage = 16,
                AdditionalDamage = 41,
                KnockbackForce = 0.5f,
                StunDuration = 0.067f,

                MinInaccuracyFactor = 0.29f,
                MaxAngleVariation = MathHelper.ToRadians(10f),
                FiringAccuracyPenalty = 0.1f,

                ObjectState = ObjectState.PlayerFiredRapidFire,
                AssociatedPowerUp = PowerUpType.RapidFire,
                IconSpriteName = "rapidfire",

                TrailColor = new Color(141, 250, 205)
            };
        }

        /// <summary>
        /// Semi-automatic: a fresh press fires at 15 and a held trigger at 19. Clip 10 is green
        /// from 6 and amber from 3. It is the only weapon with a non-zero damage curve offset.
        /// </summary>
        public static WeaponDetail CreatePowerShot()
        {
            return new WeaponDetail
            {
                Type = WeaponType.PowerShot,
                Name = "Power Shot",
                KillStat = StatType.TotalKillsPowerShot,


                ClipSize = 10,

                FiringDelay = 15,

                VibrationTime = 13,
                CameraKick = 6f,

                DamageCurveValue = 0.01f,
                DamageCurveOffset = 0.1f,

                BaseDamage = 40,
                AdditionalDamage = 140,
                KnockbackForce = 5f,
                StunDuration = 0.5f,

                FiringAccuracyPenalty = 0.2f,
                InaccuracyFalloffFactor = 0.5f,

                ObjectState = ObjectState.PlayerFiredRifleGun,
                AssociatedPowerUp = PowerUpType.PowerShot,
                IconSpriteName = "powershot",

                TrailWidth = 5.0f,
                TrailColor = new Color(255, 186, 105)
            };
        }

        /// <summary>
        /// Six projectiles per shot over a 13-degree spread. Clip 8 is green from 5 and amber from
        /// 3.
        /// </summary>
        public static WeaponDetail CreateSpreadShot()
        {
            return new WeaponDetail
            {
                Type = WeaponType.SpreadShot,
                Name = "Spread Shot",
                KillStat = StatType.TotalKillsSpreadShot,


                ClipSize = 8,

                FiringDelay = 30,

                VibrationTime = 21,
                CameraKick = 7f,

                ProjectilesPerShot = 6,

                DamageCurveValue = 0.01f,

                BaseDamage = 20,
                AdditionalDamage = 70,
                KnockbackForce = 2.5f,
                StunDuration = 0.5f,

                MinInaccuracyFactor = 1f,
                MaxAngleVariation = MathHelper.ToRadians(13f),
                FiringAccuracyPenalty = 0.6f,

                ObjectState = ObjectState.PlayerFiredSpreadShot,
                AssociatedPowerUp = PowerUpType.SpreadShot,
                IconSpriteName = "spreadshot",

                TrailWidth = 3.125f,
                TrailColor = new Color(249, 229, 165)
            };
        }

        /// <summary>
        /// Automatic, firing every 7 counts. Clip 32 is green from 17 and amber from 9.
        /// </summary>
        public static WeaponDetail CreateHeavyAuto()
        {
            return new WeaponDetail
            {
                Type = WeaponType.HeavyAuto,
                Name = "Heavy Auto",
                KillStat = StatType.TotalKillsHeavyAuto,


                ClipSize = 32,
                IsAutomatic = true,

                FiringDelay = 7,

                VibrationTime = 6,
                CameraKick = 4f,

                BaseDamage = 24,
                AdditionalDamage = 87,
                KnockbackForce = 1f,
                StunDuration = 0.1f,

                MinInaccuracyFactor = 0.29f,
                MaxAngleVariation = MathHelper.ToRadians(10f),
                FiringAccuracyPenalty = 0.15f,

                ObjectState = ObjectState.PlayerFiredBigGun,
                AssociatedPowerUp = PowerUpType.HeavyAuto,
                IconSpriteName = "heavyauto",

                TrailWidth = 3.75f,
                TrailColor = new Color(255, 157, 133)
            };
        }

        /// <summary>
        /// Explosive class with the default damage values and the largest firing accuracy penalty.
        /// Clip 4 is green from 3 and amber from 2.
        /// </summary>
        public static WeaponDetail CreateHighEx()
        {
            return new WeaponDetail
            {
                Type = WeaponType.HighEx,
                Name = "High-Ex",
                Class = AmmoClass.Explosive,
                KillStat = StatType.TotalKillsHighEx,


                ClipSize = 4,

                FiringDelay = 35,

                VibrationTime = 21,
                CameraKick = 10f,

                MinInaccuracyFactor = 0.3f,
                FiringAccuracyPenalty = 1f,

                ObjectState = ObjectState.PlayerFiredGrenade,
                AssociatedPowerUp = PowerUpType.HighEx,
                IconSpriteName = "highex",

                TrailWidth = 6f,
                TrailColor = new Color(255, 147, 102)
            };
        }

        /// <summary>
        /// Automatic, with three projectiles per shot. Clip 20 is green from 11 and amber from 6.
        /// </summary>
        public static WeaponDetail CreateSpreadAuto()
        {
            return new WeaponDetail
            {
                Type = WeaponType.SpreadAuto,
                Name = "Spread Auto",
                KillStat = StatType.TotalKillsSpreadAuto,


                ClipSize = 20,
                IsAutomatic = true,

                FiringDelay = 14,

                VibrationTime = 12,
                CameraKick = 4.75f,

                ProjectilesPerShot = 3,

                DamageCurveValue = 0.01f,

                BaseDamage = 22,
                AdditionalDamage = 38,
                KnockbackForce = 1.5f,
                StunDuration = 0.2f,

                MinInaccuracyFactor = 1f,
                MaxAngleVariation = MathHelper.ToRadians(13f),
                FiringAccuracyPenalty = 0.3f,

                ObjectState = ObjectState.PlayerFiredBoomGun,
                AssociatedPowerUp = PowerUpType.SpreadAuto,
                IconSpriteName = "spreadauto",

                TrailWidth = 3.125f,
                TrailColor = new Color(164, 206, 250)
            };
        }

        /// <summary>
        /// Incendiary, which IsExplosive also reports as explosive. Clip 6 is green from 4 and
        /// amber from 2.
        /// </summary>
        public static WeaponDetail CreateHotShot()
        {
            return new WeaponDetail
            {
                Type = WeaponType.HotShot,
                Name = "Hot Shot",
                Class = AmmoClass.Incendiary,
                KillStat = StatType.TotalKillsHotShot,


                ClipSize = 6,

                FiringDelay = 30,

                VibrationTime = 21,
                CameraKick = 6f,

                MinInaccuracyFactor = 0.04f,
                FiringAccuracyPenalty = 0.5f,

                ObjectState = ObjectState.PlayerFiredHotShot,
                AssociatedPowerUp = PowerUpType.HotShot,
                IconSpriteName = "hotshot",

                TrailWidth = 5.0f,
                TrailColor = new Color(255, 231, 130)
            };
        }

        /// <summary>
        /// Automatic weapons fire whenever the trigger is held and the counter has reached
        /// FiringDelay. Others fire on a fresh press after FiringDelay, or while held after
        /// FiringDelay + 4, so holding repeats more slowly than tapping: the default 8 gives 8 and
        /// 12.
        /// </summary>
        public bool IsTimeToFire(bool wasTriggerPressed, bool isTriggerDown, int firingDelayCounter)
        {
            if (IsAutomatic)
            {
                return isTriggerDown && firingDelayCounter >= FiringDelay;
            }

            return ((wasTriggerPressed && firingDelayCounter >= FiringDelay)
                    || (isTriggerDown && firingDelayCounter >= FiringDelay + 4));
        }
    }

    /// <summary>
    /// Contains a collection of all weapon details and methods to access them.
    /// </summary>
    public static class WeaponDetails
    {
        /// <summary>
        /// Must equal the number of entries below. It also sizes every AmmoInventory, one slot per
        /// weapon.
        /// </summary>
        public const int TotalWeapons = 8;

        /// <summary>
        /// Each key must match the Type set by its factory.
        /// </summary>
        private static readonly IDictionary<WeaponType, WeaponDetail> _weaponDetails = new Dictionary<WeaponType, WeaponDetail>
        {
            {WeaponType.Standard, WeaponDetail.CreateStandard()},
            {WeaponType.RapidFire, WeaponDetail.CreateRapidFire()},
            {WeaponType.PowerShot, WeaponDetail.CreatePowerShot()},
            {WeaponType.SpreadShot, WeaponDetail.CreateSpreadShot()},
            {WeaponType.HeavyAuto, WeaponDetail.CreateHeavyAuto()},
            {WeaponType.HighEx, WeaponDetail.CreateHighEx()},
            {WeaponType.SpreadAuto, WeaponDetail.CreateSpreadAuto()},
            {WeaponType.HotShot, WeaponDetail.CreateHotShot()}
        };

        /// <summary>
        /// Throws KeyNotFoundException for a type missing from the table.
        /// </summary>
        public static WeaponDetail Get(WeaponType type)
        {
            return _weaponDetails[type];
        }
    }
}
