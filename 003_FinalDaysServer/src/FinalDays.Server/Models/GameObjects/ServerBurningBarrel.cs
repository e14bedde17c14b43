/*
 * Server-side burning barrel that can be dragged and is physics-corrected each tick. It has 100
 * hit points and is killed as soon as they run out, without exploding.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Services.PhysicsCorrector;
using FinalDays.Server.Services.GameObjects.AuthorityManager;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Models.GameObjects
{
    internal class ServerBurningBarrel
        : BurningBarrel, IManageableAuthority, ICorrectablePhysics, IDamageable, IDraggable
    {
        private readonly GameServer _server;

        public ServerPlayer Dragger { get; set; }
        public IAuthorityManager AuthorityManager { get; }
        public IPhysicsCorrector PhysicsCorrector { get; }

        private int HitPoints { get; set; }

        public ServerBurningBarrel(GameServer server, Vector2 position, float rotation)
            : base(server.PhysicsWorld, position, rotation)
        {
            _server = server;
            Id = server.GameObjects.GetNextId();
            AuthorityManager = new AuthorityManager(this);
            PhysicsCorrector = new ServerPhysicsCorrector(this);
            HitPoints = 100;
        }

        public override void Update()
        {
            base.Update();
            PhysicsCorrector.ApplyCorrection();
        }

        public void Damage(DamageDetail damageDetail)
        {
            if (!IsEnabled || HitPoints <= 0)
                return;

            // Shoves do 2.6 times damage, truncated, so 20 becomes 52.
            if (damageDetail.Type == DamageType.Shove)
                damageDetail.Damage = (int)(damageDetail.Damage * 2.6);

            HitPoints -= damageDetail.Damage;

            if (HitPoints <= 0)
            {
                Kill();

                // Kills by explosion are silent here; other kills play the smash sound at the
                // body.
                if (!damageDetail.IsExplosion)
                    _server.NotifyOfSound(SoundEffectType.PipeSmash, Body.Position, damageDetail.DamagedBy);
            }
            else if (!damageDetail.IsExplosion)
            {
                // Surviving non-explosive hits play a metal sound at the contact point.
                _server.SendSound(SoundEffectType.MetalHit, damageDetail.ContactPoint, damageDetail.DamagedBy);
            }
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
