/*
 * Ranks ammo drops so that fuller clips come first. CompareTo sorts by descending share of a clip,
 * then by a random number drawn once per drop, so equally full clips get a random but stable
 * order.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Weapons;
using System;

namespace FinalDays.Server.Models
{
    internal class AmmoDrop : IComparable<AmmoDrop>
    {
        private readonly float _clipPercentage;
        private readonly int _random;

        public PowerUpType PowerUpType { get; }
        public int Count { get; }

        public AmmoDrop(WeaponDetail detail, int ammoCount)
        {
            // Throws if the weapon has no associated power-up, because .Value is read on an empty
            // nullable.
            PowerUpType = detail.AssociatedPowerUp!.Value;
            Count = ammoCount;

            // Calculating how full the clip is helps making sure that equal clips get dropped
            _clipPercentage = ammoCount / (float)detail.ClipSize;
            _random = MyRandom.Instance.Next();
        }

        /// <summary>
        /// Example: 15 rounds of a 30-round clip (0.5) sorts ahead of 6 of 20 (0.3). A result of 0
        /// needs equal random draws as well.
        /// </summary>
        public int CompareTo(AmmoDrop? other)
        {
            if (_clipPercentage > other!._clipPercentage)
            {
                return -1;
            }

            if (_clipPercentage < other._clipPercentage)
            {
                return 1;
            }

            if (_random < other._random)
            {
                return -1;
            }

            if (_random > other._random)
            {
                return 1;
            }

            return 0;
        }
    }
}
