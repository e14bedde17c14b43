using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Weapons;
using FinalDays.Server.Models.GameObjects;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Models
{
    /// <summary>
    /// Explosion parameters. Damage and force are full inside MinRadius and bounded by MaxRadius.
    /// </summary>
    internal class ExplosionDetail
    {
        private float _maxRadius;

        // Epicentre of the explosion
        public Vector2 Position { get; set; }

        // Instances inside this radius will get max force/damage
        public float MinRadius { get; set; }

        public float MaxRadius
        {
            get => _maxRadius;
            // Setting the radius also refreshes the squared value, so the two never drift apart.
            // For example, a radius of 3 stores 9.
            set
            {
                _maxRadius = value;
                MaxRadiusSquared = _maxRadius * _maxRadius;
            }
        }

        /// <summary>
        /// Stays 0 until MaxRadius is assigned. It can only change through MaxRadius.
        /// </summary>
        public float MaxRadiusSquared { get; private set; }
        public float MaxForce { get; set; }
        public int MaxDamage { get; set; }

        // The length of time things will be stunned for if caught too close to the explosion
        public float MaxStunLength { get; set; } = 2f;

        public DamageType DamageType { get; set; } = DamageType.Explosion;

        // The collidable object that caused the explosion - either a body or a wall
        public GameObject? ExplodingObject { get; set; }

        // The object that caused the chain of events that resulted in this explosion
        public GameObject? ExplodedBy { get; set; }
        public WeaponType? AssociatedWeapon { get; set; }

        public ExplosionDetail()
        {
        }
    }
}
