/*
 * Simulates a body-part gib as a small dynamic physics circle thrown outward from a point, and
 * draws its layered sprite until it fades out. Draw reads the body and also drives the gib's
 * states. Below flying speed the gib stops colliding with one category, and at landing speed it
 * leaves a single blood splash on the floor. At stop speed the body is removed, so the gib then
 * rests as a fixed sprite. While the gib is fast its sprite is enlarged along a sine curve. The
 * static helpers make random launch offsets, whose direction sets the throw.
 */
using System;
using System.Linq;
using FarseerPhysics;
using FarseerPhysics.Dynamics;
using FarseerPhysics.Factories;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
    internal class GibSplat : IFlyingSplat
    {
        private readonly GameWorld _gameWorld;
        /// <summary>
        /// Null once the gib has stopped or been deactivated; Draw then uses the last stored
        /// position and rotation.
        /// </summary>
        private Body _body;
        private SpriteLayers _spriteLayers;
        private Color[] _colors;
        private Vector2 _scale;
        private float _rotation;
        private float _radius;

        private float _maxSpeed;
        private float _maxZoom;
        private bool _isFlying;
        private bool _hasLanded;

        private TimeSpan _creationTime;
        private const float Lifetime = 60.0f; // 1 minute lifetime
        /// <summary>
        /// Length of the final fade; fading starts at 45 seconds, which is Lifetime minus
        /// DeathTime.
        /// </summary>
        private const float DeathTime = 15.0f;
        /// <summary>
        /// The thresholds must stay ordered as flying speed &gt; landing speed &gt; stop speed for
        /// the states in Draw to happen in sequence.
        /// </summary>
        private const float MinTopSpeed = 7.5f;
        private const float MaxTopSpeed = 11.25f;
        private const float MinFlyingSpeed = 5.0f;
        private const float LandSpeed = 4.5f;
        private const float StopSpeed = 3.75f;

        public bool HasLanded => _hasLanded;

        /// <summary>
        /// Age comes from the world's game clock, not from the rough timer the other splats use.
        /// </summary>
        private float Age => (float)(_gameWorld.TotalGameTime - _creationTime).TotalSeconds;

        public bool IsActive => Age < Lifetime;
        public Vector2 SimPosition { get; private set; }
        public bool IsAlwaysDrawn => false;

        public GibSplat(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
        }

        public void Initialise(Vector2 position, float rotation, Vector2 offset, string spriteId, Color[] colors, float scale)
        {
            var firstSprite = ContentProvider.SpriteSheet.GetLayersFor(spriteId).Sprites.Values.First();

            // The radius is half the sprite's smaller side, converted to simulation units and
            // multiplied by scale; for example, a 32×24 sprite at scale 1 uses 12 display units.
            _radius = ConvertUnits.ToSimUnits(Math.Min(firstSprite.Size.X, firstSprite.Size.Y)) * scale / 2;

            position += offset;
            // The body is created at the offset point, and this gib is set as its user data.
            _body = BodyFactory.CreateCircle(_gameWorld.PhysicsWorld, _radius, 1.1920929e-07f, position, BodyType.Dynamic, this);
            _body.Rotation = rotation;
            // Heavy damping slows the body quickly, so it passes through the speed thresholds soon
            // after launch.
            _body.LinearDamping = 3.0f;
            _body.AngularDamping = 3.0f;
            _body.CollisionCategories = Category.Cat7; // Blood splat category is 7
            _body.CollidesWith = Category.Cat4 | Category.Cat31;

            _maxSpeed = MyRandom.Instance.NextSingleInclusive(MinTopSpeed, MaxTopSpeed);
            // For example, a top speed of 7.5 gives 0.5, and 11.25 gives 0.5 + 0.5 × (3.75 / 3.75)
            // = 1.
            _maxZoom = 0.5f + 0.5f * ((_maxSpeed - MinTopSpeed) / StopSpeed);
            // The offset gives the launch direction; its length is replaced by the random top
            // speed.
            _body.LinearVelocity = offset.Resized(_maxSpeed);
            _body.AngularVelocity = MyRandom.Instance.NextSingle(-4 * MathHelper.Pi, 4 * MathHelper.Pi); // Between -720 and 720 degree angular velocity
            _isFlying = true;

            SimPosition = position;
            _rotation = rotation;
            _spriteLayers = ContentProvider.SpriteSheet.GetLayersFor(spriteId);
            _colors = colors;
            _scale = new Vector2(scale, scale);
            _hasLanded = false;

            _creationTime = _gameWorld.TotalGameTime;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (!IsActive)
                return;

            var scale = _scale;

            if (_body != null)
            {
                SimPosition = _body.Position;
                _rotation = _body.Rotation;

                var speed = _body.LinearVelocity.Length();

                // This happens once: when the gib first drops below flying speed, it collides with
                // everything except Cat2.
                if (_isFlying && speed < MinFlyingSpeed)
                {
                    _isFlying = false;
                    _body.CollidesWith = ~Category.Cat2;
                }

                // Only the first landing adds a floor blood splash, sized to the gib's diameter.
                if (speed <= LandSpeed)
                {
                    if (!_hasLanded)
                    {
                        _hasLanded = true;
                        _gameWorld.Map.FloorSplats.Add(_gameWorld.Map.SplatPool.CreateBloodSplash(SimPosition, _radius * 2));
                    }

                    if (speed <= StopSpeed)
                        DestroyBody();
                }
                else
                {
                    // For example, with a top speed of 10 and a current speed of 7.25, (2.75 /
                    // 5.5) × π gives sin = 1, adding the full _maxZoom. At the launch speed and at
                    // the landing speed, nothing is added.
                    float scaleFactor = MyMath.FastSin(((speed - LandSpeed) / (_maxSpeed - LandSpeed)) * MathHelper.Pi) * _maxZoom;
                    scale += new Vector2(scaleFactor, scaleFactor);
                }
            }

            // The physics and landing logic above still run when gibs are hidden, so blood
            // splashes still appear.
            if (GameOptions.AreGibsDisabled)
                return;

            float age = Age;
            // Alpha stays at 1 until 45 seconds, then falls linearly to 0 at 60 seconds; for
            // example, at 52.5 seconds it is 0.5.
            float alpha = age > 45.0f ? (Lifetime - age) / DeathTime : 1;

            SpriteRender.Draw(spriteBatch, _spriteLayers, ConvertUnits.ToDisplayUnits(SimPosition), null, _rotation, scale, _colors, SpriteEffects.None, 0, alpha);
        }

        public void Deactivate()
        {
            DestroyBody();
        }

        private void DestroyBody()
        {
            // Safe to call repeatedly, because the body is destroyed only once.
            if (_body == null)
                return;

            _body.Enabled = false;
            _gameWorld.PhysicsWorld.RemoveBody(_body);
            _body = null;
        }

        /// <summary>
        /// Returns a vector of length radius, in a random direction within 45 degrees either side
        /// of baseRotation + angleOffset.
        /// </summary>
        public static Vector2 GetRandomLimbGibOffset(float angleOffset, float baseRotation, float radius = 1)
        {
            float angle = baseRotation + angleOffset;
            return MyMath.AngleToVector(MyRandom.Instance.NextSingleInclusive(angle - MathHelper.PiOver4, angle + MathHelper.PiOver4), radius);
        }

        /// <summary>
        /// Returns a vector in a fully random direction, with a length between 0.25 and radius.
        /// </summary>
        public static Vector2 GetRandomGibOffset(float radius = 1)
        {
            return MyRandom.Instance.NextUnitVector() * MyRandom.Instance.NextSingle(0.25f, radius);
        }
    }
}
