/*
 * Runs a fire effect that either follows an owning game object or stays at a fixed point, spawning
 * pooled fire particles and one fire light while it is alive. Initialise sets the anchor, start
 * delay and death time, and Draw then does all the per-frame work: it tracks the owner, checks the
 * death time, kills the light once the fire dies, recycles finished particles and adds new ones.
 * Because IsActive stays true until every particle has finished, Draw must keep being called after
 * death. Deactivate hands the light and particles back to their pools.
 */
using System;
using System.Collections.Generic;
using FarseerPhysics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.Lighting;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
    internal class FireSplat : IFlyingSplat
    {
        /// <summary>
        /// Used when neither the caller nor an IFlammable owner supplies a radius.
        /// </summary>
        public const float DefaultRadius = 0.5f;

        private readonly GameWorld _gameWorld;
        private readonly List<FireParticle> _particles = new List<FireParticle>();

        private Vector2 _position;
        private float _radius;
        /// <summary>
        /// Timestamp after which the next particle may spawn; InternalInitialise also measures the
        /// death time from it, so the lifetime starts after the delay.
        /// </summary>
        private long _nextAddTime;
        /// <summary>
        /// Null means there is no timed death, so the fire only dies when its owner is disabled or
        /// it is deactivated.
        /// </summary>
        private long? _deathTime;
        private FireLightRenderer _lightRenderer;
        /// <summary>
        /// Created once in the constructor and passed to RemoveAndAct in each Draw, so finished
        /// particles go back to the splat pool.
        /// </summary>
        private readonly Action<ISplat> _recycleSplatAction;

        public GameObject Owner { get; private set; }

        public bool IsAlive { get; private set; }
        /// <summary>
        /// Once dead, the splat stays active while any particle remains, so existing flames can
        /// finish.
        /// </summary>
        public bool IsActive => IsAlive || _particles.Count > 0;
        public Vector2 SimPosition
        {
            get
            {
                // After the owner is disabled, this returns the last position that Draw copied
                // from the owner's body.
                if (Owner == null || !Owner.IsEnabled)
                    return _position;

                return Owner.Body.Position;
            }
        }

        public bool IsAlwaysDrawn => false;
        public bool HasLanded { get; private set; }

        /// <summary>
        /// Looked up through the map on every access, so the pool in use is always the current
        /// map's pool.
        /// </summary>
        private SplatPool SplatPool => _gameWorld.Map.SplatPool;

        public FireSplat(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
            _recycleSplatAction = splat => SplatPool.Recycle(splat);
        }

        public void Initialise(GameObject owner, float lifetime, float? radius = null)
        {
            Owner = owner;
            // Radius priority is the explicit argument, then the owner's FireRadius if it is
            // IFlammable, then DefaultRadius; for example, a null radius and a non-flammable owner
            // give 0.5.
            var actualRadius = radius ?? (Owner as IFlammable)?.FireRadius ?? DefaultRadius;

            // The owner must be non-null here, because its body position is read; owned fires
            // start with no delay.
            InternalInitialise(Owner.Body.Position, 0, lifetime, actualRadius);
        }

        public void Initialise(Vector2 position, float delay, float lifetime, float radius)
        {
            Owner = null;

            InternalInitialise(position, delay, lifetime, radius);
        }

        private void InternalInitialise(Vector2 position, float delay, float lifetime, float radius)
        {
            IsAlive = true;
            HasLanded = false;

            _position = position;
            _radius = radius;

            // For example, delay 1 and lifetime 3 put the death time 4 seconds from now; a
            // lifetime of zero or less leaves the fire endless.
            _nextAddTime = RoughTimerHelper.GetTimestamp() + RoughTimerHelper.ConvertFromSeconds(delay);
            if (lifetime > 0)
                _deathTime = _nextAddTime + RoughTimerHelper.ConvertFromSeconds(lifetime);
            else
                _deathTime = null;

            // Recycles any particles left over from a previous use of this pooled object.
            ClearParticles();
        }

        public void UpdateLifetime(float lifetime)
        {
            // Only extends: an endless fire stays endless, and a new death time earlier than the
            // current one is ignored, so with 2 s left, UpdateLifetime(1) keeps the 2 s.
            if (_deathTime == null)
                return;

            var newDeathtime = RoughTimerHelper.GetTimestamp() + RoughTimerHelper.ConvertFromSeconds(lifetime);
            if (newDeathtime > _deathTime)
                _deathTime = newDeathtime;
        }

        public void ForceLifetime(float lifetime)
        {
            // Unlike UpdateLifetime, this can shorten the fire and can give an endless fire a
            // death time.
            _deathTime = RoughTimerHelper.GetTimestamp() + RoughTimerHelper.ConvertFromSeconds(lifetime);
        }

        public void UpdateRadius(float radius)
        {
            _radius = radius;
            // Existing particles are resized too, so the whole fire changes size at once.
            foreach (var particle in _particles)
                particle.UpdateRadius(_radius);
        }

        public void DropToGround()
        {
            HasLanded = true;

            if (Owner == null)
                return;

            // Detaches the fire so it stays where the owner's body was; SimPosition then returns
            // this stored point.
            _position = Owner.Body.Position;
            Owner = null;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (!IsActive)
                return;

            // A disabled owner ends the fire's life at once, whatever its death time.
            if (Owner != null)
            {
                if (Owner.IsEnabled)
                    _position = Owner.Body.Position;
                else
                    IsAlive = false;
            }

            if (IsAlive)
                if (_deathTime != null)
                    if (RoughTimerHelper.GetTimestamp() >= _deathTime)
                        IsAlive = false;

            // The light is killed rather than removed, and the IsDying check stops Kill from being
            // called again on every frame after death.
            if (!IsAlive)
                if (_lightRenderer != null)
                    if (!_lightRenderer.IsDying)
                        _lightRenderer.Kill();

            // Finished particles are removed before the count check below, so their slots can be
            // refilled in the same frame.
            _particles.RemoveAndAct(s => !s.IsActive, _recycleSplatAction);

            if (IsAlive)
            {
                // At most three particles exist at once, and each new one waits a random 0.4 to
                // 0.6 seconds after the previous.
                if (_particles.Count < 3)
                    if (RoughTimerHelper.GetTimestamp() >= _nextAddTime)
                    {
                        _particles.Add(SplatPool.CreateFireParticle(Owner, _position, _radius));
                        _nextAddTime = RoughTimerHelper.GetTimestamp() + RoughTimerHelper.ConvertFromSeconds(MyRandom.Instance.NextSingle(0.4f, 0.6f));
                        // The light is created with the first particle, so a delayed fire gives no
                        // light until it starts burning.
                        if (_lightRenderer == null)
                        {
                            _lightRenderer = _gameWorld.Map.LightPool.CreateFireLightRenderer(this, _radius);
                            _gameWorld.Map.Lights.Add(_lightRenderer);
                        }
                    }
            }

            // Drawn from last to first, so the oldest particle, at index 0, is drawn last.
            for (int i = _particles.Count - 1; i >= 0; i--)
                _particles[i].Draw(spriteBatch);
        }

        public void Deactivate()
        {
            if (_lightRenderer != null)
            {
                // Dropping the reference means a later Initialise creates a new light on its first
                // particle.
                _lightRenderer.Deactivate();
                _lightRenderer = null;
            }

            Owner = null;
            ClearParticles();

            IsAlive = false;
        }

        private void ClearParticles()
        {
            // The particles are recycled before the list is cleared, so the list object itself is
            // reused.
            _gameWorld.Map.SplatPool.Recycle(_particles);
            _particles.Clear();
        }
    }
}
