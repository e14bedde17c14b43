/*
 * Client-side thrown grenade, created from a grenade packet that supplies its launch velocity and
 * beep timing. Its position comes from a remote physics corrector, and a red blinking light
 * follows it. While airborne it is drawn larger in the middle of its flight, to suggest a lob.
 * Once its remote speed falls to the landing threshold it latches as landed. Update counts the
 * beep timer down, Beep plays a sound and strobes the light, and Kill plays an explosion.
 */
using FarseerPhysics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services;
using FinalDays.Client.Services.Lighting;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using FinalDays.Common.Services.PhysicsCorrector;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.GameObjects
{
    class ClientGrenade : Grenade, IDrawableObject, ICorrectablePhysics
    {
        public IPhysicsCorrector PhysicsCorrector { get; }
        private readonly GameWorld _gameWorld;
        private readonly LightSourceRenderer _light;

        /// <summary>
        /// Launch speed from the packet, used as the top of the speed range when the flight scale
        /// is worked out.
        /// </summary>
        private readonly float _maxSpeed;
        /// <summary>
        /// Latches true once and never resets, so the grenade never grows again after a brief speed
        /// spike.
        /// </summary>
        private bool _hasLanded;
        private const float LandSpeed = 3.5f;

        public ClientGrenade(CreateGrenadeSubpacket createGrenadeSubpacket, GameWorld gameWorld)
            : base(gameWorld.PhysicsWorld, createGrenadeSubpacket.PhysicsDetail.Position, createGrenadeSubpacket.PhysicsDetail.Rotation)
        {
            _gameWorld = gameWorld;
            Id = createGrenadeSubpacket.ObjectId;
            Body.LinearVelocity = createGrenadeSubpacket.PhysicsDetail.LinearVelocity;
            // Uses the remote corrector rather than the standard one, and BatchDraw reads its
            // RemoteLinearVelocity to judge the flight phase.
            PhysicsCorrector = new RemotePhysicsCorrector(this);
            _maxSpeed = createGrenadeSubpacket.PhysicsDetail.LinearVelocity.Length();

            BeepInterval = createGrenadeSubpacket.BeepInterval;
            NextBeepDueIn = createGrenadeSubpacket.NextBeepDueIn;

            // A red blinking light with radius 2.5 is attached to the grenade and added to the
            // map's light list.
            _light = _gameWorld.Map.LightPool.CreateLightSourceRenderer(this, 2.5f, new Color(255, 0, 0), LightingEffect.Blink);
            _gameWorld.Map.Lights.Add(_light);
        }
        
        public void DrawShadow(SpriteBatch spriteBatch)
        {
            SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Misc/shadow"], ConvertUnits.ToDisplayUnits(Body.Position), null, 0, new Vector2(0.4f), ClientConstants.ShadowColor, SpriteEffects.None, 0);
        }

        public void BatchDraw(SpriteBatcher spriteBatcher)
        {
            Vector2 scale = new Vector2(0.5f);

            if (!_hasLanded)
            {
                float speed = PhysicsCorrector.RemoteLinearVelocity.Length();

                if (speed > LandSpeed)
                {
                    // Scale follows 0.5 plus half a sine wave over the remaining speed range. With
                    // _maxSpeed 10 and speed 6.75, the fraction is 0.5, sin(π/2) = 1 and the scale
                    // is 1.5. At launch speed the scale is 0.5 plus sin(π) = 0.5.
                    float alpha = 0.5f + MyMath.FastSin(((speed - LandSpeed) / (_maxSpeed - LandSpeed)) * MathHelper.Pi);
                    scale = new Vector2(alpha);
                }
                else
                {
                    // At or below 3.5 the grenade counts as landed. It keeps the default 0.5 scale
                    // and moves from layer depth 0.3 to 0.9.
                    _hasLanded = true;
                }
            }

            Vector2 position = ConvertUnits.ToDisplayUnits(Body.Position);
            spriteBatcher.Add(ContentProvider.SpriteSheet["Objects/pipebomb_2x"], position, null, Body.Rotation, scale, null, SpriteEffects.None, _hasLanded ? 0.9f : 0.3f);
        }

        public override void Update()
        {
            // The beep timer only runs while the world is not paused. It is lowered before
            // base.Update, so the base class sees this tick's value.
            if (!_gameWorld.IsPaused)
                NextBeepDueIn -= ClientConstants.DeltaTime;

            base.Update();

            PhysicsCorrector.ApplyCorrection();
        }

        protected override void Beep()
        {
            base.Beep();
            _gameWorld.PlaySoundWithVisual(SoundEffectType.Plastic1, this);
            // The light strobes for half the beep interval, so each flash ends before the next
            // beep.
            _light.StartStrobe(BeepInterval * 0.5f);
        }

        public override void Kill()
        {
            _gameWorld.PlayExplosionEffect(Body.Position, 1.1f);
            base.Kill();
        }
    }
}
