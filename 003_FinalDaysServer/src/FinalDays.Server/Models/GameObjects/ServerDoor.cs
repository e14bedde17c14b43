/*
 * Server-side door, always built in pairs between two wall bodies, each door driven by a joint
 * motor whose sign sets its direction. Interacting with either door toggles both, with a
 * half-second debounce. Damage is scaled by type before it reduces 250 health, and disposal
 * unlinks the pair.
 */
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace FinalDays.Server.Models.GameObjects
{
    internal class ServerDoor
        : Door, IDamageable
    {
        private readonly GameServer _server;
        private long _lastInteraction;

        private ServerDoor Sibling { get; set; }
        private int Health { get; set; }

        private ServerDoor(GameServer server, Body wall, Vector2 position, Vector2 axis)
            : base(server.PhysicsWorld, wall, position, axis)
        {
            _server = server;
            Id = server.GameObjects.GetNextId();
            Health = 250;
        }

        public static IEnumerable<ServerDoor> CreatePair(GameServer server, Body wall1, Body wall2, bool isOpen)
        {
            // Each door sits a third of the way from its wall toward the other wall. An open pair
            // uses no offset and starts with reversed motors. As an iterator, this creates the
            // doors and their ids only when the result is enumerated.
            var offset = (wall2.Position - wall1.Position) / 3;
            var axis = offset.Normalized();
            if (isOpen)
                offset = Vector2.Zero;

            var door1 = new ServerDoor(server, wall1, wall1.Position + offset, axis);
            var door2 = new ServerDoor(server, wall2, wall2.Position - offset, -axis);

            door1.Sibling = door2;
            door2.Sibling = door1;

            if (isOpen)
            {
                door1.ReverseMotor();
                door2.ReverseMotor();
            }

            yield return door1;
            yield return door2;
        }

        public override void Interact(GameObject interacter)
        {
            if (RoughTimerHelper.GetSecondsElapsedSince(_lastInteraction) < 0.5)
                return;

            // The new state comes from this door and is forced onto the sibling, so a pair that
            // drifted apart is brought back in step.
            bool isOpening = !IsOpening;
            ForceState(isOpening, interacter);
            Sibling?.ForceState(isOpening, interacter);
        }

        private void ForceState(bool isOpening, GameObject interacter)
        {
            // The timestamp updates even when the state already matches, so both doors share the
            // debounce.
            _lastInteraction = RoughTimerHelper.GetTimestamp();

            if (IsOpening == isOpening)
                return;

            ReverseMotor();

            SoundEffectType sound = IsOpening ? SoundEffectType.DoorOpen : SoundEffectType.DoorClose;
            _server.SendSound(sound, this, interacter);
        }

        private void ReverseMotor()
        {
            Joint.MotorSpeed *= -1;
        }

        public void Damage(DamageDetail damageDetail)
        {
            if (!IsEnabled)
                return;

            // Bullets do 0.14 times damage (50 becomes 7) and shoves 1.3 times; both are
            // truncated.
            if (damageDetail.Type == DamageType.Bullet)
                damageDetail.Damage = (int)(damageDetail.Damage * 0.14);
            else if (damageDetail.Type == DamageType.Shove)
                damageDetail.Damage = (int)(damageDetail.Damage * 1.3);

            Health -= damageDetail.Damage;

            if (Health <= 0)
            {
                Kill();

                if (!damageDetail.IsExplosion)
                    _server.NotifyOfSound(SoundEffectType.DoorSmash, Body.Position, damageDetail.DamagedBy);
            }
            else if (damageDetail.Type != DamageType.Bullet && !damageDetail.IsExplosion)
            {
                // Bullet hits and explosions make no hit sound; other hits under 19 damage after
                // scaling use the lighter sound.
                SoundEffectType sound = damageDetail.Damage < 19 ? SoundEffectType.WallHit : SoundEffectType.BigDoorHit;
                _server.SendSound(sound, damageDetail.ContactPoint, damageDetail.DamagedBy);
            }
        }

        public override void Dispose()
        {
            // Unlinks in both directions, so the sibling is left with no reference to a disposed
            // door.
            if (Sibling != null)
            {
                Sibling.Sibling = null;
                Sibling = null;
            }

            base.Dispose();
        }
    }
}
