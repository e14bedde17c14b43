/*
 * Server-side explosive barrel that can be dragged and has its physics corrected each tick. Damage
 * reduces 180 hit points. When they reach zero, a tick countdown starts: 9 ticks if the killing
 * hit was an explosion, otherwise 75 with an ignition event. Update explodes the barrel when the
 * countdown runs out. The explosion is credited to the player who last damaged the barrel within
 * 1.5 seconds, or else to the source of the killing hit.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Services.PhysicsCorrector;
using FinalDays.Server.Services.GameObjects.AuthorityManager;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using System;

namespace FinalDays.Server.Models.GameObjects
{
    internal class ServerBarrel
        : Barrel, IManageableAuthority, ICorrectablePhysics, IDamageable, IDraggable, IFlammable
    {
        private readonly GameServer _server;
        private GameObject _damagedBy;
        private ServerPlayer _lastDamagedByPlayer;
        /// <summary>
        /// Player credit expires 1.5 s after the last player hit; Update clears it.
        /// </summary>
        private DateTime _lastDamagedByPlayerAt;

        public ServerPlayer Dragger { get; set; }
        public IAuthorityManager AuthorityManager { get; }
        public IPhysicsCorrector PhysicsCorrector { get; }
        public bool CanBurn { get { return false; } }

        private int HitPoints { get; set; }

        private int? _explosionCountdown;
        public bool IsGoingToExplode { get { return _explosionCountdown.HasValue; } }

        public ServerBarrel(GameServer server, Vector2 position, float rotation)
            : base(server.PhysicsWorld, position, rotation)
        {
            _server = server;
            Id = server.GameObjects.GetNextId();
            AuthorityManager = new AuthorityManager(this);
            PhysicsCorrector = new ServerPhysicsCorrector(this);
            HitPoints = 180;
        }

        public override void Update()
        {
            base.Update();
            PhysicsCorrector.ApplyCorrection();

            if (_lastDamagedByPlayer != null)
            {
                double passed = (DateTime.UtcNow - _lastDamagedByPlayerAt).TotalSeconds;
                if (passed >= 1.5)
                    _lastDamagedByPlayer = null;
            }

            if (_explosionCountdown.HasValue)
            {
                // Decremented once per Update, so the delay is counted in ticks, not seconds.
                _explosionCountdown--;
                if (_explosionCountdown <= 0)
                {
                    Explode(_damagedBy);
                    _explosionCountdown = null;
                }
            }
        }

        public void Damage(DamageDetail damageDetail)
        {
            if (!IsEnabled || HitPoints <= 0)
            {
                // A dead barrel still waiting to explode is hurried to 9 ticks by another
                // explosion, which lets blasts chain. A null countdown makes the comparison false,
                // so an already exploded barrel is unaffected.
                if (damageDetail.IsExplosion && _explosionCountdown > 9)
                    _explosionCountdown = 9;
                return;
            }

            if (damageDetail.DamagedBy is ServerPlayer)
            {
                _lastDamagedByPlayer = (ServerPlayer)damageDetail.DamagedBy;
                _lastDamagedByPlayerAt = DateTime.UtcNow;
            }

            if (damageDetail.Type == DamageType.Incendiary)
                damageDetail.Damage *= 3;

            HitPoints -= damageDetail.Damage;

            if (HitPoints <= 0)
            {
                // The damager is captured now because the player credit may expire before the
                // countdown ends.
                var damager = _lastDamagedByPlayer ?? damageDetail.DamagedBy;
                if (damageDetail.IsExplosion)
                {
                    _explosionCountdown = 9;
                }
                else
                {
                    _explosionCountdown = 75;
                    _server.GameObjects.NotifyOfEvent(this, ReliableObjectEventType.BarrelIgnited);
                }

                _damagedBy = damager;
            }
            else if (!damageDetail.IsExplosion)
            {
                // Surviving non-explosive hits play a metal sound at the contact point.
                _server.SendSound(SoundEffectType.MetalHit, damageDetail.ContactPoint, damageDetail.DamagedBy);
            }
        }

        private void Explode(GameObject damagedBy)
        {
            Kill();

            _server.NotifyOfSound(SoundEffectType.Explosion, Body.Position, damagedBy);

            // Blast centred on the barrel, with radius 1.5 to 4 and up to 325 damage, credited to
            // damagedBy.
            ExplosionDetail ed = new ExplosionDetail
            {
                Position = Body.Position,
                MinRadius = 1.5f,
                MaxRadius = 4f,
                MaxForce = 50f,
                MaxDamage = 325,
                ExplodingObject = this,
                ExplodedBy = damagedBy
            };
            _server.CreateExplosion(ed);
        }

        public override void Dispose()
        {
            // Any player dragging the barrel is released before disposal.
            Dragger?.EndDrag(null);
            base.Dispose();
        }

        int IDraggable.Id { get { return Id; } }
    }
}
