/*
 * Server-side thrown pipe bomb owned by the player who threw it. The constructor launches it
 * toward the target. Each unpaused tick counts down its 7.5-second life and its beep timer, and it
 * switches to a landed, damped state once it slows below flying speed. It explodes when its life
 * runs out, or 3 ticks after explosion damage destroys it, and the blast is credited to the owner.
 */
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using System;

namespace FinalDays.Server.Models.GameObjects
{
    internal class ServerGrenade
        : Grenade, IDamageable
    {
        private readonly GameServer _server;
        private readonly ServerPlayer _owner;
        private float _remainingLife;

        private int HitPoints { get; set; }

        private int? _explosionCountdown;
        private bool _isFlying;

        private const float MinFlyingSpeed = 4f;
        private const float MaxLandingSpeed = 2f;

        public bool HasLanded { get { return !_isFlying; } }

        public ServerGrenade(GameServer server, Vector2 position, float rotation, ServerPlayer owner, Vector2 targetPosition)
            : base(server.PhysicsWorld, position, rotation)
        {
            _server = server;
            Id = server.GameObjects.GetNextId();
            _owner = owner;
            Body.ThrowTowards(targetPosition, MinFlyingSpeed);
            Body.AngularVelocity = (float)(Math.PI * 3);
            Body.AngularDamping = 1.0f;
            _isFlying = true;
            HitPoints = 75;
            _remainingLife = 7.5f;
            BeepInterval = 1f;
            NextBeepDueIn = 0.25f;
        }

        public override void Update()
        {
            // Timers advance by one frame's duration only while the server is not paused; the base
            // update still runs while paused.
            if (!_server.IsPaused)
            {
                NextBeepDueIn -= 1f / GameServer.Framerate;
                _remainingLife -= 1f / GameServer.Framerate;
            }
            base.Update();

            if (_isFlying)
            {
                // The grenade lands once its speed drops under 4: collisions are narrowed to three
                // categories, damping rises and speed is capped at 2.
                if (Body.LinearVelocity.Length() < MinFlyingSpeed)
                {
                    _isFlying = false;
                    Body.CollidesWith = Category.Cat4 | Category.Cat6 | Category.Cat31;
                    Body.LinearDamping = 5;
                    Body.AngularDamping = 5;
                    Body.LinearVelocity = Body.LinearVelocity.Truncated(MaxLandingSpeed);
                }
            }

            if (_explosionCountdown.HasValue)
            {
                // Counts down in ticks; it is set only by explosion damage.
                _explosionCountdown--;
                if (_explosionCountdown <= 0)
                {
                    Explode();
                    _explosionCountdown = null;
                }
            }

            // The WasKilled check keeps the timeout from firing once the grenade has been killed.
            if (!WasKilled && _remainingLife <= 0)
                Explode();
        }

        protected override void Beep()
        {
            base.Beep();
            _server.NotifyOfSound(SoundEffectType.PipeBombBeep, this);
        }

        public void Damage(DamageDetail damageDetail)
        {
            if (!IsEnabled || HitPoints <= 0)
                return;

            // Only explosions hurt a grenade. The countdown is set only once, so repeated blasts
            // do not restart it.
            if (!damageDetail.IsExplosion)
                return;

            HitPoints -= damageDetail.Damage;

            if (HitPoints <= 0 && !_explosionCountdown.HasValue)
                _explosionCountdown = 3;
        }

        private void Explode()
        {
            Kill();

            // The sound names no source object, while the explosion itself is credited to the
            // owner.
            _server.NotifyOfSound(SoundEffectType.Explosion, Body.Position, null);

            ExplosionDetail ed = new ExplosionDetail
            {
                Position = Body.Position,
                MinRadius = 1.5f,
                MaxRadius = 3.5f,
                MaxForce = 40f,
                MaxDamage = 400,
                ExplodingObject = this,
                ExplodedBy = _owner,
                DamageType = DamageType.PipeBomb
            };
            _server.CreateExplosion(ed);
        }
    }
}
