using System;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Models.Perks;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Weapons
{
    public class WeaponInventory
    {
        private int _clipAmmo;
        private int _additionalAmmo;

        private static readonly Color ClipGreen = new Color(0, 160, 0), ClipAmber = new Color(255, 160, 0), ClipRed = new Color(255, 0, 0);

        public WeaponDetail Detail { get; }

        public int ClipAmmo
        {
            get { return _clipAmmo; }
            set
            {
                _clipAmmo = value;
                UpdateAmmoString();
            }
        }

        public int AdditionalAmmo
        {
            get { return _additionalAmmo; }
            set
            {
                _additionalAmmo = value;
                UpdateAmmoString();
            }
        }

        public string AmmoString { get; private set; }

        public bool IsLimitedAmmo { get; private set; }

        public WeaponType Type
        {
            get { return Detail.Type; }
        }

        public bool IsClipEmpty
        {
            get { return ClipAmmo == 0; }
        }

        public bool IsOutOfAmmo
        {
            get { return !Detail.IsAmmoInfinite && TotalAmmo == 0; }
        }

        public bool CanReload
        {
            get { return ClipAmmo < Detail.ClipSize && (Detail.IsAmmoInfinite || AdditionalAmmo > 0); }
        }

        private int MaxAdditionalAmmo
        {
            get { return Detail.ClipSize * (MaxClips - 1); }
        }

        public bool IsAmmoFull
        {
            get { return AdditionalAmmo >= MaxAdditionalAmmo; }
        }

        public int TotalAmmo
        {
            get { return ClipAmmo + AdditionalAmmo; }
        }

        private int MaxClips { get; set; }

        public WeaponInventory(WeaponType type)
        {
            Detail = WeaponDetails.Get(type);
            ClipAmmo = Detail.ClipSize;
            AdditionalAmmo = 0;
            MaxClips = 1;
        }

        public static WeaponInventory CreatePerkPrimaryWeapon(PerkDetail perkDetail)
        {
            if (perkDetail.PrimaryWeaponType == WeaponType.Standard) return null;

            var weapon = new WeaponInventory(perkDetail.PrimaryWeaponType);
            weapon.ClipAmmo = Math.Min(perkDetail.StartingClips, 1) * weapon.Detail.ClipSize;
            weapon.AdditionalAmmo = Math.Max(perkDetail.StartingClips - 1, 0) * weapon.Detail.ClipSize;
            weapon.MaxClips = perkDetail.MaxClips;

            return weapon;
        }

        public static WeaponInventory CreatePowerUpWeapon(WeaponType type)
        {
            return new WeaponInventory(type) { IsLimitedAmmo = true };
        }

        public static WeaponInventory CreateWeapon(WeaponType type, bool isEmpty = true)
        {
            var weapon = new WeaponInventory(type)
            {
                MaxClips = 4 // 4 is the maximum amount of clips for a weapon.
            };

            if (isEmpty) weapon.ClipAmmo = 0;

            return weapon;
        }

        public void Fire()
        {
            if (ClipAmmo > 0) ClipAmmo--;
            else if (AdditionalAmmo > 0)
            {
                Logger.Instance.Warn("Fired with empty clip!");
                AdditionalAmmo--;
            }
            else Logger.Instance.Error("Fired with no ammo!");
        }

        public void EmptyClip()
        {
            if (IsClipEmpty) return;

            if (!Detail.IsAmmoInfinite) AdditionalAmmo += ClipAmmo;

            ClipAmmo = 0;
        }

        /// <summary>
        /// Reloads weapon if possible. Reloading will always fill up the active clip if clip + storage has sufficient ammo.
        /// </summary>
        public void Reload()
        {
            if (!CanReload) return;

            if (Detail.IsAmmoInfinite)
            {
                ClipAmmo = Detail.ClipSize;
                return;
            }

            var reload = Math.Min(Detail.ClipSize - ClipAmmo, AdditionalAmmo);
            ClipAmmo += reload;
            AdditionalAmmo -= reload;
        }

        public void AddAmmoClip(int clipCount = 1)
        {
            AdditionalAmmo = Math.Min(AdditionalAmmo + Detail.ClipSize * clipCount, MaxAdditionalAmmo);
        }

        public void ResetAmmo()
        {
            ClipAmmo = 0;
            AdditionalAmmo = 0;
        }

        private void UpdateAmmoString()
        {
            AmmoString = ClipAmmo + " / ";
            if (IsLimitedAmmo) AmmoString += "--";
            else if (Detail.IsAmmoInfinite) AmmoString += "∞";
            else AmmoString += AdditionalAmmo;
        }

        public Color GetClipColor()
        {
            return GetClipColor(ClipGreen, ClipAmber, ClipRed);
        }

        public Color GetClipColor(Color green, Color amber, Color red)
        {
            if (ClipAmmo >= Detail.GreenClipLevel) return Color.Lerp(amber, green, (float)(ClipAmmo - Detail.GreenClipLevel) / (Detail.ClipSize - Detail.GreenClipLevel));
            if (ClipAmmo >= Detail.AmberClipLevel) return Color.Lerp(red, amber, (float)(ClipAmmo - Detail.AmberClipLevel) / (Detail.GreenClipLevel - Detail.AmberClipLevel));
            return red;
        }
    }
}
