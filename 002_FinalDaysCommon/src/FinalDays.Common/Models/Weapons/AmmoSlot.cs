using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using System;

namespace FinalDays.Common.Models.Weapons
{
    /// <summary>
    /// Represents a slot in a <see cref="AmmoInventory"/>.
    /// </summary>
    public class AmmoSlot
    {
        private static readonly Color ClipGreen = new Color(0, 160, 0);
        private static readonly Color ClipAmber = new Color(255, 160, 0);
        private static readonly Color ClipRed = new Color(255, 0, 0);

        private readonly AmmoInventory _inventory;
        private int _clipAmmo;
        private int _additionalAmmo;

        /// <summary>
        /// The weapon detail of this ammo slot.
        /// </summary>
        public WeaponDetail Detail { get; }

        /// <summary>
        /// The ammo that is currently in the clip of this ammo slot.
        /// </summary>
        public int ClipAmmo
        {
            get { return _clipAmmo; }
            // Every change rebuilds AmmoString and TotalClips and refreshes the inventory total.
            set
            {
                _clipAmmo = value;
                OnAmmoCountsChanged();
            }
        }

        /// <summary>
        /// The ammo that this ammo slot has.
        /// </summary>
        public int AdditionalAmmo
        {
            get { return _additionalAmmo; }
            set
            {
                _additionalAmmo = value;
                OnAmmoCountsChanged();
            }
        }

        public string AmmoString { get; private set; }

        public WeaponType Type => Detail.Type;

        /// <summary>
        /// Is the clip in this slot empty?
        /// </summary>
        public bool IsClipEmpty => ClipAmmo == 0;

        /// <summary>
        /// Does this ammo slot have any ammo remaining? (Will always be false for slots with infinite ammo)
        /// </summary>
        public bool IsOutOfAmmo => !Detail.IsAmmoInfinite && TotalAmmo == 0;

        /// <summary>
        /// Can we reload this ammo slot?
        /// </summary>
        public bool CanReload => ClipAmmo < Detail.ClipSize && (Detail.IsAmmoInfinite || AdditionalAmmo > 0);

        /// <summary>
        /// Caps spare ammo so the slot holds at most MaxClips clips, counting a non-empty clip as
        /// one. With ClipSize 15 and MaxClips 10, the cap is 135 with rounds in the clip and 150
        /// with an empty clip.
        /// </summary>
        private int MaxAdditionalAmmo => Detail.ClipSize * (MaxClips - (IsClipEmpty ? 0 : 1));

        /// <summary>
        /// The total ammo this slot has.
        /// </summary>
        public int TotalAmmo => ClipAmmo + AdditionalAmmo;

        /// <summary>
        /// How many clips does this ammo slot have?
        /// </summary>
        public int TotalClips { get; private set; }

        public int MaxClips { get; set; }

        public AmmoSlot(AmmoInventory inventory, WeaponType type)
        {
            _inventory = inventory;

            // Detail must be set before the ammo values, since their setters read it.
            Detail = WeaponDetails.Get(type);

            ClipAmmo = Detail.ClipSize;
            AdditionalAmmo = 0;

            // With MaxClips 1 and a full clip, no spare ammo can be added until MaxClips is
            // raised.
            MaxClips = 1;
        }

        /// <summary>
        /// Decrements the ammo count.
        /// </summary>
        public void Fire(string logHeader = null)
        {
            // Takes from the clip first. Firing from spare ammo, or with no ammo, only logs a
            // warning.
            if (ClipAmmo > 0)
            {
                ClipAmmo--;
                return;
            }
            
            if (AdditionalAmmo > 0)
            {
                LogWarning("Fired with empty clip!", logHeader);

                AdditionalAmmo--;
                return;
            }

            LogWarning("Fired with no ammo!", logHeader);
        }

        private static void LogWarning(string message, string logHeader)
        {
            Logger.Instance.Warn((!string.IsNullOrEmpty(logHeader) ? logHeader + " " : "") + message);
        }

        /// <summary>
        /// Empties the clip of this ammo slot, placing the remaining ammo in the clip in the additional ammo.
        /// </summary>
        public void EmptyClip()
        {
            if (IsClipEmpty)
            {
                // It is already empty!
                return;
            }

            // Infinite-ammo weapons just drop the clip's rounds.
            if (!Detail.IsAmmoInfinite)
            {
                AdditionalAmmo += ClipAmmo;
            }

            ClipAmmo = 0;
        }

        /// <summary>
        /// Reloads this ammo slot using its additional ammo.
        /// </summary>
        public void Reload()
        {
            if (!CanReload)
            {
                return;
            }

            if (Detail.IsAmmoInfinite)
            {
                ClipAmmo = Detail.ClipSize;
                return;
            }

            // With ClipSize 15, 4 in the clip and 8 spare, this moves 8 rounds, leaving 12 in the
            // clip and 0 spare.
            int toBeReloaded = Math.Min(Detail.ClipSize - ClipAmmo, AdditionalAmmo);

            ClipAmmo += toBeReloaded;
            AdditionalAmmo -= toBeReloaded;
        }

        /// <summary>
        /// Tries to add a clip to this ammo slot, as long as it doesn't exceed the max clips allocated to this slot.
        /// </summary>
        public void AddAmmoClip(int clipCount = 1)
        {
            AddAmmo(Detail.ClipSize * clipCount);
        }

        public void AddAmmo(int ammoCount)
        {
            // Ammo beyond the cap is discarded.
            AdditionalAmmo = Math.Min(AdditionalAmmo + ammoCount, MaxAdditionalAmmo);
        }

        private void OnAmmoCountsChanged()
        {
            // Reads as clip / spare, for example "12 / 30".
            AmmoString = ClipAmmo + " / ";

            if (Detail.IsAmmoInfinite)
            {
                AmmoString += "∞"; // ALT 236
            }
            else
            {
                AmmoString += AdditionalAmmo;
            }

            // Do nothing
            if (Detail.IsAmmoInfinite)
            {
                return;
            }

            // Infinite slots return above, so their TotalClips stays 0 and they never update the
            // inventory. A part-filled clip counts as one and spare ammo rounds up: ClipSize 15, 3
            // in the clip and 16 spare gives 1 + 2 = 3.
            TotalClips = IsClipEmpty ? 0 : 1;
            TotalClips += (int) Math.Ceiling(AdditionalAmmo / (double) Detail.ClipSize);
            _inventory.UpdateTotalClips();
        }

        public Color GetClipColor()
        {
            return GetClipColor(ClipGreen, ClipAmber, ClipRed);
        }

        /// <summary>
        /// Fades from green to amber to red as the clip drains. With ClipSize 15 the green level is
        /// 8 and amber is 4; 6 rounds sits halfway between red and amber, and anything below 4 is
        /// plain red.
        /// </summary>
        public Color GetClipColor(Color green, Color amber, Color red)
        {
            if (ClipAmmo >= Detail.GreenClipLevel)
            {
                return Color.Lerp(amber, green, (float)(ClipAmmo - Detail.GreenClipLevel) / (Detail.ClipSize - Detail.GreenClipLevel));
            }

            if (ClipAmmo >= Detail.AmberClipLevel)
            {
                return Color.Lerp(red, amber, (float)(ClipAmmo - Detail.AmberClipLevel) / (Detail.GreenClipLevel - Detail.AmberClipLevel));
            }

            return red;
        }
    }
}
