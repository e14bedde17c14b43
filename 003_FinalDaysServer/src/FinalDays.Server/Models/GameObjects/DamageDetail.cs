/*
 * Carries one hit's data from a damage source to the object it damages: the amount, the kind, an
 * optional weapon, the source object, contact geometry, stun length and whether the client already
 * drew the effect. The flag properties group damage kinds, so a pipe bomb counts as both an
 * explosion and passive damage.
 */
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Weapons;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Models.GameObjects
{
	public class DamageDetail
	{
		public int Damage { get; set; }

		public DamageType Type { get; }
		public WeaponType? AssociatedWeapon { get; set; }

		public GameObject DamagedBy { get; set; }
		public Vector2 ContactPoint { get; set; }
		public float DistanceFromCentre { get; set; }
		public float ContactAngle { get; set; }
		public float StunLength { get; set; }
		public bool WasClientEffectDisplayed { get; set; }

		public bool IsExplosion => Type == DamageType.Explosion || Type == DamageType.PipeBomb;
		public bool IsPassive => Type == DamageType.PipeBomb || Type == DamageType.FireDot;
		public bool IsFire => Type == DamageType.Incendiary || Type == DamageType.FireDot;

		public DamageDetail(DamageType type, int damage)
		{
			Type = type;
			Damage = damage;
		}

		/// <summary>
		/// Weapon hits are always recorded as Bullet damage, with the weapon type kept separately.
		/// </summary>
		public DamageDetail(WeaponType type, int damage) : this(DamageType.Bullet, damage)
		{
			AssociatedWeapon = type;
		}
	}
}
