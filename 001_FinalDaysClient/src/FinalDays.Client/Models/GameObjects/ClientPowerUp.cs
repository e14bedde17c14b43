/*
 * Client copy of a power-up created from a server subpacket, seeded with that subpacket's velocity
 * and driven afterwards by a remote physics corrector. While flying, it collides only with Cat4
 * and Cat31 and is drawn scaled by its remote speed. Once that speed falls to LandSpeed or below,
 * BatchDraw marks it landed and widens its collision mask. Update counts down an optional lifespan
 * and advances a bob phase that sets both the sprite and shadow sizes. Contacts with players never
 * collide physically, and only the local player's touch is recorded in the world.
 */
using FarseerPhysics;
using FarseerPhysics.Collision.Shapes;
using FarseerPhysics.Common;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Dynamics.Contacts;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.World;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using FinalDays.Common.Services.PhysicsCorrector;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.GameObjects
{
    internal class ClientPowerUp : PowerUp, IDrawableObject, ICorrectablePhysics
    {
        private readonly GameWorld _gameWorld;

        private readonly SpriteFrame _sprite;

        /// <summary>
        /// Bob phase, kept in [0, π), so its sine runs from 0 to 1.
        /// </summary>
        private float _animationState;
        /// <summary>
        /// Launch speed, used as the top of the flight scaling range; it stays 0 for a power-up
        /// created already landed.
        /// </summary>
        private readonly float _maxSpeed;

        private const float LandSpeed = 3.5f;

        public IPhysicsCorrector PhysicsCorrector { get; }

        public ClientPowerUp(CreatePowerUpSubpacket createPowerUpSubpacket, GameWorld gameWorld)

            : base(gameWorld.PhysicsWorld, createPowerUpSubpacket.PhysicsDetail.Position, createPowerUpSubpacket.Type)
        {
            _gameWorld = gameWorld;

            Id = createPowerUpSubpacket.ObjectId;

            Body.LinearVelocity = createPowerUpSubpacket.PhysicsDetail.LinearVelocity;
            PhysicsCorrector = new RemotePhysicsCorrector(this);

            IsFlying = createPowerUpSubpacket.IsFlying;

            if (IsFlying)
            {
                _maxSpeed = createPowerUpSubpacket.PhysicsDetail.LinearVelocity.Length();

                Body.CollidesWith = Category.Cat4 | Category.Cat31;
            }

            _sprite = ContentProvider.SpriteSheet["Objects/" + PowerUpDetail.SpriteName];

            // A null lifespan means no expiry, which disables both the countdown and the blinking.
            if (createPowerUpSubpacket.HasLifespan)
                RemainingLifespan = createPowerUpSubpacket.RemainingLifespan;

            // Creates a static grey light source renderer for this power-up and adds it to the
            // map's lights.
            var renderer = gameWorld.Map.LightPool.CreateLightSourceRenderer(this, 0.4f, new Color(102, 102, 102), LightingEffect.Static);
            gameWorld.Map.Lights.Add(renderer);
        }

        public void DrawShadow(SpriteBatch spriteBatch)
        {
            // No shadow just because shadow looks off
        }

        public void BatchDraw(SpriteBatcher spriteBatcher)
        {
            // In its last 5 units of lifespan the sprite is skipped for 6 of every 12 update
            // counts, making it blink.
            if (RemainingLifespan != null && RemainingLifespan <= 5f && _gameWorld.UpdateCounter % 12 >= 6) return;

            var position = ConvertUnits.ToDisplayUnits(Body.Position);

            if (IsFlying)
            {
                // Draw enabled while power up is above some speed
                // Also scale it up based on how fast it is going to give the illusion of it taking off
                // We need lower and upper bound values because when the flying object is very slow,
                //    normalising it to the range [0, 1] causes too much randomness in scale magnitude
                var vel = PhysicsCorrector.RemoteLinearVelocity.Length();
                // The scale follows half a sine wave over the speed range. For example, with
                // _maxSpeed 13.5 and vel 8.5, (5 / 10) × π = π/2 gives scale 2, and the scale
                // returns to 1 near both ends of the range.
                if (vel > LandSpeed)
                {
                    var scale = 1 + MyMath.FastSin((vel - LandSpeed) / (_maxSpeed - LandSpeed) * MathHelper.Pi);
                    spriteBatcher.Add(_sprite, position, null, Body.Rotation, new Vector2(scale, scale), layerDepth: 0.3f);
                    return;
                }

                // Finally landed
                IsFlying = false;
                // Landing happens in the draw path, and afterwards the power-up collides with
                // everything except Cat3 and Cat4.
                Body.CollidesWith = ~Category.Cat3 & ~Category.Cat4;
            }

            // Draw sprite
            var spriteScale = MyMath.FastSin(_animationState);
            // Sprite size bobs between 0.75 and 1.0.
            var size = spriteScale * 0.25f + 0.75f;
            spriteBatcher.Add(_sprite, position, null, Body.Rotation, new Vector2(size, size), layerDepth: 0.9f);

            // Draw shadow
            size = 1.5f + 1.0f * spriteScale;
            float alpha = 0.25f + 0.25f * spriteScale;
            spriteBatcher.Add(ContentProvider.ShadowSprite, position, null, 0, new Vector2(size, size), PowerUpDetail.Color * alpha, layerDepth: 0.91f);
        }

        public override void Update()
        {
            base.Update();

            PhysicsCorrector.ApplyCorrection();

            // The lifespan does not tick while the game is paused, and this code lets it go below
            // zero.
            if (RemainingLifespan != null && !_gameWorld.IsPaused)
                RemainingLifespan -= ClientConstants.DeltaTime * 1.0f;

            // At 0.04 per update, one bob cycle takes about 79 updates (π / 0.04).
            _animationState = (_animationState + 0.04f) % MathHelper.Pi;
        }

        protected override bool OnCollision(Fixture fixtureA, Fixture fixtureB, Contact contact)
        {
            // Non-player contacts return true and collide normally, while every player contact
            // returns false and is disabled.
            if (!(fixtureB.Body.UserData is Player)) return true;

            if (fixtureB.Body.UserData == _gameWorld.LocalPlayer)
                _gameWorld.TouchingPowerUps.Add(this);

            return false;
        }
    }
}
