using FinalDays.Common.Models.Perks;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services.Damage;
using Xunit;

namespace FinalDays.Tests.Common
{
    public class WeaponRulesTests
    {
        [Fact]
        public void AmmoSlot_ReloadsFromItsStore_WithinItsClipLimit()
        {
            var inventory = new AmmoInventory();
            inventory.InitialiseAmmoSlot(1, WeaponType.RapidFire); // 48 a clip, starts empty
            AmmoSlot slot = inventory[1];
            slot.MaxClips = 3;

            slot.AddAmmoClip(5); // an empty clip leaves room for all three in store
            Assert.Equal((0, 144, 3), (slot.ClipAmmo, slot.AdditionalAmmo, inventory.TotalClips));

            slot.Reload();
            slot.Fire();
            Assert.Equal((47, 96), (slot.ClipAmmo, slot.AdditionalAmmo));

            slot.AddAmmoClip(); // a loaded clip counts against the limit
            Assert.Equal(96, slot.AdditionalAmmo);

            slot.EmptyClip();
            Assert.Equal((0, 143, 3), (slot.ClipAmmo, slot.AdditionalAmmo, inventory.TotalClips));
        }

        [Fact]
        public void StandardSlot_HasInfiniteAmmo_AndCountsNoClips()
        {
            var inventory = new AmmoInventory();
            AmmoSlot standard = inventory[0];

            standard.EmptyClip();
            Assert.True(standard.CanReload);
            standard.Reload();

            Assert.Equal((15, 0), (standard.ClipAmmo, standard.AdditionalAmmo));
            Assert.False(standard.IsOutOfAmmo);
            Assert.Equal("15 / ∞", standard.AmmoString);
            Assert.Equal(0, inventory.TotalClips);
        }

        [Fact]
        public void AmmoInventory_CountsClipsAcrossSlots_AndResetKeepsOnlyTheStandardSlot()
        {
            var inventory = new AmmoInventory();
            int changes = 0;
            inventory.TotalClipsChanged += (s, e) => changes++;

            inventory.InitialiseAmmoSlot(2, WeaponType.SpreadShot, isEmpty: false);
            inventory.InitialiseAmmoSlot(3, WeaponType.PowerShot);
            inventory[2].AddAmmo(9); // 8 a clip: 9 rounds take two clips
            Assert.Equal(3, inventory.TotalClips);
            Assert.Equal(2, inventory.GetNonEmptySlotsCount()); // standard + spread shot
            Assert.Equal(2, changes);

            inventory.Reset();
            Assert.Equal(0, inventory.TotalClips);
            Assert.NotNull(inventory[0]);
            Assert.Null(inventory[2]);
        }

        [Fact]
        public void WeaponInventory_PerkPrimaryWeapon_StartsWithThePerksClips()
        {
            Assert.Null(WeaponInventory.CreatePerkPrimaryWeapon(PerkDetails.Get(PerkType.Normal)));

            WeaponInventory weapon = WeaponInventory.CreatePerkPrimaryWeapon(PerkDetails.Get(PerkType.Scout));
            Assert.Equal((WeaponType.RapidFire, 48, 96), (weapon.Type, weapon.ClipAmmo, weapon.AdditionalAmmo));

            weapon.AddAmmoClip(10); // Scout carries at most 8 clips: 7 in store
            Assert.Equal(336, weapon.AdditionalAmmo);
            Assert.True(weapon.IsAmmoFull);
        }

        [Fact]
        public void WeaponInventory_PowerUpWeapon_HasOnlyItsClip()
        {
            WeaponInventory weapon = WeaponInventory.CreatePowerUpWeapon(WeaponType.HighEx);
            weapon.Fire();
            weapon.AddAmmoClip();

            Assert.Equal((3, 0), (weapon.ClipAmmo, weapon.AdditionalAmmo));
            Assert.False(weapon.CanReload);
            Assert.Equal("3 / --", weapon.AmmoString);

            weapon.Fire();
            weapon.Fire();
            weapon.Fire();
            Assert.True(weapon.IsOutOfAmmo);
        }

        [Fact]
        public void IsTimeToFire_AutomaticWhileHeld_SemiAutomaticOnEachPress()
        {
            WeaponDetail auto = WeaponDetails.Get(WeaponType.RapidFire);       // delay 5
            WeaponDetail semi = WeaponDetails.Get(WeaponType.Standard);        // delay 8

            Assert.True(auto.IsTimeToFire(false, true, 5));
            Assert.False(auto.IsTimeToFire(true, false, 50));
            Assert.False(auto.IsTimeToFire(false, true, 4));

            Assert.True(semi.IsTimeToFire(true, true, 8));
            Assert.False(semi.IsTimeToFire(false, true, 11));
            Assert.True(semi.IsTimeToFire(false, true, 12)); // held: a slower repeat
        }

        [Fact]
        public void Damage_IsFullAtPointBlank_AndFallsOffToTheBaseDamage()
        {
            WeaponDetail standard = WeaponDetails.Get(WeaponType.Standard);    // 20 + 90, curve 0.0001
            WeaponDetail powerShot = WeaponDetails.Get(WeaponType.PowerShot);  // 40 + 140, curve 0.01, offset 0.1

            Assert.Equal(110, DamageCalculator.Calculate(standard, 0));
            Assert.Equal(20, DamageCalculator.Calculate(standard, 1.05f));
            Assert.Equal(180, DamageCalculator.Calculate(powerShot, 0.15f));
            Assert.Equal(54, DamageCalculator.Calculate(powerShot, 0.65f));  // 40 + 140 * 0.01^0.5
            Assert.Equal(40, DamageCalculator.Calculate(powerShot, 20));
        }
    }
}
