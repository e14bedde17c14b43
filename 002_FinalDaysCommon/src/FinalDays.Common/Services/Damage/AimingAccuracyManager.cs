/*
 * Tracks how inaccurate a player's aim is and turns it into a maximum spread angle for the current
 * weapon. A dynamic factor, capped at 1, starts at 1. Each Update shrinks it, then adds penalties
 * for movement and turning since the previous Update. The Apply methods add fixed or
 * weapon-specific penalties. The effective factor adds the perk's base factor and the weapon's
 * minimum factor, then caps the sum at 1.
 */
using FarseerPhysics.Dynamics;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using FinalDays.Common.Helpers;
using System;

namespace FinalDays.Common.Services.Damage
{
    public class AimingAccuracyManager
    {
        private readonly Player _owner;
        private Vector2 _lastPosition;
        private float _lastRotation;
        private float _aimingInaccuracyFactor;

        /// <summary>
        /// Gets the angle variation for the weapon, based on the player's aiming inaccuracy.
        /// </summary>
        public float AimingAngleVariation => _owner.CurrentWeapon.Detail.MaxAngleVariation * AimingInaccuracyFactor;

        private Body Body => _owner.Body;
        /// <summary>
        /// Example: perk base 0.1, weapon minimum 0.05 and dynamic 0.2 give 0.35. The two minimums
        /// alone can reach the cap of 1.
        /// </summary>
        private float AimingInaccuracyFactor => Math.Min(_owner.PerkDetail.BaseInaccuracyFactor + _owner.CurrentWeapon.Detail.MinInaccuracyFactor + _aimingInaccuracyFactor, 1f);

        public AimingAccuracyManager(Player owner)
        {
            _owner = owner;
            // Reads the owner's Body here, so the player must already have a physics body when the
            // manager is constructed.
            _lastPosition = Body.Position;
            _lastRotation = Body.Rotation;
            _aimingInaccuracyFactor = 1f;
        }

        public void Update()
        {
            const float maxMovementSpeed = 0.75f;
            const float minMovementSpeed = 2.5f;
            float speed = Body.GetUndampedSpeed(_owner.DistanceTo(ref _lastPosition) * 60f);
            // Speeds at or below 2.5 give 0, and the factor saturates at 1 when speed reaches
            // RunSpeed minus 0.75. Example: RunSpeed 6.25 and speed 4 give (4 - 2.5) / 3 = 0.5,
            // which becomes about 0.0067 after scaling.
            float movementFactor = MathHelper.Clamp((speed - minMovementSpeed) / (_owner.RunSpeed -
                                                                                   maxMovementSpeed - minMovementSpeed), 0f, 1f);
            movementFactor *= (1f / 75f);

            const float maxRotationSpeed = 10.471975f;
            // WrapAngle keeps the turn within π, so the rotation penalty is at most about 0.3 per
            // Update and isn't clamped separately.
            float rotation = Math.Abs(MathHelper.WrapAngle(Body.Rotation - _lastRotation));
            float rotationFactor = rotation / maxRotationSpeed;

            float accuracyFalloffDuration = _owner.PerkDetail.InaccuracyFalloffDuration *
                                            _owner.CurrentWeapon.Detail.InaccuracyFalloffFactor;
            // The decay is applied once per Update, so how fast accuracy recovers depends on how
            // often Update is called.
            _aimingInaccuracyFactor *= MyMath.NthRoot(0.1f, accuracyFalloffDuration * 60f);

            // Decay comes before the new penalties, so the penalties added this update aren't
            // reduced until the next call.
            IncrementAimingInaccuracyFactor(movementFactor + rotationFactor);

            // Stored after the penalties so that the next Update measures movement and turning
            // from this point.
            _lastPosition = Body.Position;
            _lastRotation = Body.Rotation;
        }

        public void ApplyFiringPenalty()
        {
            IncrementAimingInaccuracyFactor(_owner.CurrentWeapon.Detail.FiringAccuracyPenalty);
        }

        public void ApplyShovePenalty()
        {
            IncrementAimingInaccuracyFactor(0.6f);
        }

        public void ApplyReloadPenalty()
        {
            IncrementAimingInaccuracyFactor(0.5f);
        }

        public void ApplyAmmoSwitchPenalty()
        {
            IncrementAimingInaccuracyFactor(0.5f);
        }

        private void IncrementAimingInaccuracyFactor(float value)
        {
            _aimingInaccuracyFactor = Math.Min(_aimingInaccuracyFactor + value, 1f);
        }
    }
}
