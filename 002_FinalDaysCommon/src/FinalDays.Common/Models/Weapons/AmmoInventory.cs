/*
 * Keeps one AmmoSlot per weapon slot, with slot 0 created as Standard and the rest filled or
 * cleared by callers. TotalClips is the sum of each non-null slot's clip count; slots call
 * UpdateTotalClips themselves when their ammo changes, and the inventory calls it after adding or
 * removing a slot. TotalClipsChanged fires only when the sum differs from the last one seen.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace FinalDays.Common.Models.Weapons
{
    /// <summary>
    /// An inventory of ammo for a player.
    /// </summary>
    public class AmmoInventory : IEnumerable<AmmoSlot>
    {
        private int _lastTotalClips;

        public const int MaxTotalClips = 10;

        private AmmoSlot[] Slots { get; }

        public AmmoSlot this[int slot] => Slots[slot];

        /// <summary>
        /// The total slots in this inventory.
        /// </summary>
        public int TotalSlots => Slots.Length;

        /// <summary>
        /// Total clips in this ammo inventory.
        /// </summary>
        public int TotalClips { get; private set; }

        /// <summary>
        /// Fired when <see cref="TotalClips"/> has changed.
        /// </summary>
        public event EventHandler TotalClipsChanged;

        public AmmoInventory()
        {
            // Other slots start null, and enumeration yields those nulls too.
            Slots = new AmmoSlot[WeaponDetails.TotalWeapons];
            Slots[0] = new AmmoSlot(this, WeaponType.Standard);

            // Standard ammo is infinite, and such slots never set their clip count, so this first
            // total is 0 and raises no event.
            _lastTotalClips = 0;
            UpdateTotalClips();
        }

        public void InitialiseAmmoSlot(int slot, WeaponType type, bool isEmpty = true)
        {
            // MaxClips is raised from the slot's default of 1 so AddAmmo can store up to ten
            // clips; the slot starts with a full clip unless isEmpty.
            AmmoSlot ammoSlot = new AmmoSlot(this, type)
            {
                MaxClips = MaxTotalClips
            };

            if (isEmpty)
            {
                ammoSlot.ClipAmmo = 0;
            }

            Slots[slot] = ammoSlot;
            // The slot's constructor callbacks ran before it was stored, so it is first counted
            // here.
            UpdateTotalClips();
        }

        public void ClearSlot(int slot)
        {
            if (Slots[slot] == null)
            {
                return;
            }

            Slots[slot] = null;
            UpdateTotalClips();
        }

        public void Reset()
        {
            // Clear everything apart from the first (standard) slot
            for (int i = 1; i < Slots.Length; i++)
            {
                Slots[i] = null;
            }

            UpdateTotalClips();
        }

        public void UpdateTotalClips()
        {
            TotalClips = 0;

            for (int i = 0; i < Slots.Length; i++)
            {
                if (Slots[i] != null)
                {
                    TotalClips += Slots[i].TotalClips;
                }
            }

            if (TotalClips != _lastTotalClips)
            {
                _lastTotalClips = TotalClips;
                TotalClipsChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int GetNonEmptySlotsCount()
        {
            int count = 0;

            foreach (AmmoSlot slot in Slots)
            {
                if (slot != null && !slot.IsOutOfAmmo)
                {
                    count++;
                }
            }

            return count;
        }

        public IEnumerator<AmmoSlot> GetEnumerator()
        {
            return ((IEnumerable<AmmoSlot>) Slots).GetEnumerator();
        }

        IEnumerator<AmmoSlot> IEnumerable<AmmoSlot>.GetEnumerator()
        {
            return GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
