using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services.Damage;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;

namespace FinalDays.Server.Services.GameObjects
{
    /// <summary>
    /// Applies a player's shots to what they hit: the hits a client reports, or the bullets a bot fires here.
    /// </summary>
    internal class ObjectDamager
    {
        private readonly GameServer _server;
        private readonly ServerPlayer _player;
        private readonly BulletHitCalculator _bulletHitCalculator;

        public ObjectDamager(GameServer server, ServerPlayer player)
        {
            _server = server;
            _player = player;
            _bulletHitCalculator = new BulletHitCalculator(server.PhysicsWorld, player);
        }

        /// <summary>
        /// Damages the objects that a client says its shot hit (the client has shown the hit already).
        /// </summary>
        public void ApplyDamage(AttackPacket packet)
        {
            var weapon = WeaponDetails.Get(packet.WeaponType);
            bool isHit = false;
            foreach (var collision in packet.CollisionDetails)
            {
                if (!collision.HasCasualty || !(_server.GameObjects.Find(collision.CasualtyId) is IDamageable casualty))
                {
                    continue;
                }

                isHit |= casualty is ServerEnemy;

                float hitDistance = collision.RelativeCollisionPoint.Length();
                casualty.Damage(new DamageDetail(packet.WeaponType, DamageCalculator.Calculate(weapon, hitDistance))
                {
                    DamagedBy = _player,
                    ContactPoint = collision.CollisionPoint,
                    ContactAngle = collision.Angle,
                    DistanceFromCentre = hitDistance,
                    StunLength = weapon.StunDuration,
                    WasClientEffectDisplayed = true
                });
            }
            if (isHit)      // once a shot, as Player.Accuracy is hits per shot
            {
                _player.Hits++;
            }
        }

        /// <summary>
        /// Fires the weapon's projectiles from the player here and damages what they hit.
        /// </summary>
        public void ApplyDamage(WeaponDetail weapon, float aimingAngleVariation)
        {
            bool isHit = false;
            for (int i = 0; i < weapon.ProjectilesPerShot; i++)
            {
                var collision = _bulletHitCalculator.FireBullet(aimingAngleVariation).CollisionDetail;
                if (!(collision?.CollidedWith is IDamageable casualty))
                {
                    continue;
                }

                isHit |= casualty is ServerEnemy;

                casualty.Damage(new DamageDetail(weapon.Type, DamageCalculator.Calculate(weapon, collision.HitDistance))
                {
                    DamagedBy = _player,
                    ContactPoint = collision.CollisionPoint,
                    ContactAngle = collision.Angle,
                    DistanceFromCentre = collision.HitDistance,
                    StunLength = weapon.StunDuration
                });
            }
            if (isHit)      // once a shot, as Player.Accuracy is hits per shot
            {
                _player.Hits++;
            }
        }
    }
}
