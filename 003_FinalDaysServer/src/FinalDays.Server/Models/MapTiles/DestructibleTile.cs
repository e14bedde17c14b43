/*
 * A breakable wall tile that starts with 300 hit points. Damage subtracts from them. At zero or
 * below, the tile is disabled and the map manager is told a wall was removed. A smash sound is
 * sent unless an explosion did it. Every door whose wall is this body is then hit with huge
 * damage. Smaller hits that are neither collisions nor explosions send a hit sound at the contact
 * point instead.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using System.Collections.Generic;
using System.Linq;

namespace FinalDays.Server.Models.MapTiles
{
    internal class DestructibleTile : CollidableTile, IDamageable
    {
        private readonly GameServer _server;

        private int HitPoints { get; set; }

        public DestructibleTile(GameServer server, byte tileId, Vector2 position, bool willCreateBody) :
            base(tileId, server.PhysicsWorld, position, willCreateBody)
        {
            _server = server;
            HitPoints = 300;
        }

        public void Damage(DamageDetail damageDetail)
        {
            // Disabled tiles ignore further damage, so the destruction steps run only once per
            // tile.
            if (!IsEnabled)
            {
                return;
            }

            HitPoints -= damageDetail.Damage;
            if (HitPoints <= 0)
            {
                // Destroy tile, bullets can travel through this tile now
                IsEnabled = false;
                _server.MapManager.WallWasRemoved();

                if (!damageDetail.IsExplosion)
                {
                    _server.NotifyOfSound(SoundEffectType.WallSmash, Body.Position, damageDetail.DamagedBy);
                }

                // If there were any doors here, they should be removed now
                IEnumerable<ServerDoor> serverDoors = _server.GameObjects
                    .OfType<ServerDoor>()
                    .Where(d => d.Wall == Body);

                foreach (ServerDoor serverDoor in serverDoors)
                {
                    // Each door gets a 999999-damage hit credited to whoever broke the wall.
                    serverDoor.Damage(new DamageDetail(DamageType.Hit, 999999)
                    {
                        DamagedBy = damageDetail.DamagedBy
                    });
                }
            }
            else if (damageDetail.Type != DamageType.Collision && !damageDetail.IsExplosion)
            {
                // Damaged tile, notify clients
                // Special sound effects for explosions (they are looping sounds, hard to notify non explosion tiles of it)
                SoundEffectType soundType = damageDetail.Damage < 19
                                                ? SoundEffectType.WallHit
                                                : SoundEffectType.BigWallHit;

                // Hits of 18 or less play WallHit and 19 or more play BigWallHit. For example, 25
                // damage on a fresh tile leaves 275 hit points and plays BigWallHit.
                _server.SendSound(soundType, damageDetail.ContactPoint, damageDetail.DamagedBy);
            }
        }
    }
}
