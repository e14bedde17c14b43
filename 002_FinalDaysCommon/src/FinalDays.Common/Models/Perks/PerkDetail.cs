using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Weapons;
using System.Collections.Generic;

namespace FinalDays.Common.Models.Perks
{
    /// <summary>
    /// Represents perk specific stats.
    /// </summary>
    public class PerkDetail
    {
        /// <summary>
        /// Key representing this perk.
        /// </summary>
        public PerkType PerkType { get; private set; }

        /// <summary>
        /// Name of the perk.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Abbreviation of the perk.
        /// </summary>
        public string Abbreviation { get; private set; }

        /// <summary>
        /// The weapon type that is available from the start in the perk.
        /// </summary>
        public WeaponType PrimaryWeaponType { get; private set; }

        /// <summary>
        /// Speed rating used for round upgrade paths.
        /// </summary>
        public float SpeedRating { get; private set; }

        /// <summary>
        /// Strength rating used for round upgrade paths.
        /// </summary>
        public float StrengthRating { get; private set; }

        /// <summary>
        /// Accuracy rating used for round upgrade paths.
        /// </summary>
        public float AccuracyRating { get; private set; }

        /// <summary>
        /// The run speed of the player with this perk.
        /// </summary>
        public float RunSpeed { get; private set; }

        /// <summary>
        /// The maximum health of the player with this perk.
        /// </summary>
        public int MaxHealth { get; private set; }

        /// <summary>
        /// The maximum armor of the player with this perk.
        /// </summary>
        public int MaxArmour { get; private set; }

        /// <summary>
        /// The maximum clips that the player can carry with this perk.
        /// </summary>
        public int MaxClips { get; private set; }

        /// <summary>
        /// The starting armour of the player at the start of the round with this perk.
        /// </summary>
        public int StartingArmour { get; private set; }

        /// <summary>
        /// The starting clips of the player at the start of the round with this perk.
        /// </summary>
        public int StartingClips { get; private set; }

        /// <summary>
        /// The force applied by the player's shove attack onto another player.
        /// </summary>
        public float ShoveForce { get; private set; }

        /// <summary>
        /// How much damage the player's shove attack does to another player.
        /// </summary>
        public int ShoveDamage { get; private set; }

        /// <summary>
        /// The amount of time another player will be stunned for if they are hit with this perk's shove attack.
        /// </summary>
        public float ShoveStunDuration { get; private set; }

        /// <summary>
        /// How inaccurate to make the player's gun after firing. (Additional factor on top of gun's own inaccuracy)
        /// </summary>
        public float BaseInaccuracyFactor { get; private set; }

        /// <summary>
        /// How long it takes for the player's gun to become as accurate as possible again.
        /// </summary>
        public float InaccuracyFalloffDuration { get; private set; }

        /// <summary>
        /// Defaults shared by every perk; each factory overrides only what differs. Anything set
        /// neither here nor by a factory stays zero or null.
        /// </summary>
        private PerkDetail()
        {
            // Set defaults first
            MaxHealth = 100;
            MaxArmour = 100;
            MaxClips = 10;
            StartingArmour = 0;
            StartingClips = 3;

            // Shove values start from the player's base constants; Commando and Combat Engineer
            // replace some of them.
            ShoveForce = Player.BaseShoveForce;
            ShoveDamage = Player.BaseShoveDamage;
            ShoveStunDuration = Player.BaseShoveStunDuration;
        }

        /// <summary>
        /// The plain perk has no Name or Abbreviation, and its ratings and base inaccuracy factor
        /// are all zero, so callers must allow a null Name.
        /// </summary>
        public static PerkDetail CreateNormal()
        {
            return new PerkDetail
            {
                PerkType = PerkType.Normal,
                PrimaryWeaponType = WeaponType.Standard,

                RunSpeed = 5.0f,

                InaccuracyFalloffDuration = 1.5f
            };
        }

        /// <summary>
        /// Ratings add up to 6, as for every named perk. Armour cap 110, starting with 5; stronger
        /// shove but the default stun.
        /// </summary>
        public static PerkDetail CreateCommando()
        {
            return new PerkDetail
            {
                PerkType = PerkType.Commando,
                Name = "Commando",
                Abbreviation = "C",
                PrimaryWeaponType = WeaponType.RapidFire,

                SpeedRating = 2.0f,
                StrengthRating = 2.0f,
                AccuracyRating = 2.0f,

                RunSpeed = 5.0f,

                MaxArmour = 110,
                StartingArmour = 5,

                ShoveForce = 20f,
                ShoveDamage = 13,

                BaseInaccuracyFactor = 0.04f,
                InaccuracyFalloffDuration = 3.5f
            };
        }

        /// <summary>
        /// Fastest perk at 5.5, but it carries only 8 clips against the default 10.
        /// </summary>
        public static PerkDetail CreateScout()
        {
            return new PerkDetail
            {
                PerkType = PerkType.Scout,
                Name = "Scout",
                Abbreviation = "S",
                PrimaryWeaponType = WeaponType.RapidFire,

                SpeedRating = 3.0f,
                StrengthRating = 1.0f,
                AccuracyRating = 2.0f,

                RunSpeed = 5.5f,

                MaxClips = 8,

                BaseInaccuracyFactor = 0.04f,
                InaccuracyFalloffDuration = 2.25f
            };
        }

        /// <summary>
        /// Zero base inaccuracy, so only the weapon's own inaccuracy applies after firing.
        /// </summary>
        public static PerkDetail CreateMarksman()
        {
            return new PerkDetail
            {
                PerkType = PerkType.Marksman,
                Name = "Marksman",
                Abbreviation = "M",
                PrimaryWeaponType = WeaponType.PowerShot,

                SpeedRating = 2.0f,
                StrengthRating = 1.0f,
                AccuracyRating = 3.0f,

                RunSpeed = 5.0f,

                BaseInaccuracyFactor = 0.0f,
                InaccuracyFalloffDuration = 1.25f
            };
        }

        /// <summary>
        /// Slowest at 4.5, in exchange for armour (140 cap, 20 at start), 12 clips with 4 to start,
        /// and the strongest shove. It is the only perk that changes stun length.
        /// </summary>
        public static PerkDetail CreateCombatEngineer()
        {
            return new PerkDetail
            {
                PerkType = PerkType.CombatEngineer,
                Name = "Combat Engineer",
                Abbreviation = "E",
                PrimaryWeaponType = WeaponType.SpreadShot,

                SpeedRating = 1.0f,
                StrengthRating = 4.0f,
                AccuracyRating = 1.0f,

                RunSpeed = 4.5f,

                MaxArmour = 140,
                MaxClips = 12,

                StartingArmour = 20,
                StartingClips = 4,

                ShoveForce = 25f,
                ShoveDamage = 20,
                ShoveStunDuration = 1.5f,

                BaseInaccuracyFactor = 0.08f,
                InaccuracyFalloffDuration = 3.25f
            };
        }
    }

    /// <summary>
    /// Contains a collection of all perk details and methods to access them.
    /// </summary>
    public static class PerkDetails
    {
        /// <summary>
        /// Each key must match the PerkType set by its factory.
        /// </summary>
        private static readonly IDictionary<PerkType, PerkDetail> Perks = new Dictionary<PerkType, PerkDetail>
        {
            {PerkType.Normal, PerkDetail.CreateNormal()},
            {PerkType.Commando, PerkDetail.CreateCommando()},
            {PerkType.Scout, PerkDetail.CreateScout()},
            {PerkType.Marksman, PerkDetail.CreateMarksman()},
            {PerkType.CombatEngineer, PerkDetail.CreateCombatEngineer()}
        };

        /// <summary>
        /// Throws KeyNotFoundException for a type missing from the table.
        /// </summary>
        public static PerkDetail Get(PerkType type)
        {
            return Perks[type];
        }
    }
}
