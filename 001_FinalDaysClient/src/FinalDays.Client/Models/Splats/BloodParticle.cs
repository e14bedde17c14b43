/*
 * A short-lived blood droplet. Over 0.4 seconds from its creation timestamp it drifts along a
 * random movement vector, grows and fades out, and then IsActive turns false. The pool reuses an
 * instance by calling Initialise again, which resets position, motion, scale and the timestamp.
 * Colour comes from the blood option and is refreshed during Draw if that option has changed.
 */
using FarseerPhysics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Client.Graphics;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
namespace FinalDays.Client.Models.Splats
{
    public class BloodParticle : ISplat
    {
        public Vector2 SimPosition { get; private set; }
        private Vector2 Position { get; set; }
        
        private Vector2 _movement;
        private Vector2 _scale;
        private long _creationTime;
        private Color _color;
        /// <summary>
        /// The option colour that _color was shaded from. Draw compares it with the current option
        /// to spot a change and re-derive the shade.
        /// </summary>
        private Color _sourceColor;
        
        private const float Lifetime = 0.4f;

        private float Age => (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime);

        public bool IsActive => Age < Lifetime;
        public bool IsAlwaysDrawn => true;

        public BloodParticle(Vector2 position, float? movementAngle = null, float maxMovement = 2)
        {
            SetColor();
            Initialise(position, movementAngle, maxMovement);
        }

        private void SetColor()
        {
            _sourceColor = GameOptions.BloodColor;
            _color = _sourceColor.GetShade(0.6f);
        }

        public void Initialise(Vector2 position, float? movementAngle = null, float maxMovement = 2)
        {
            SimPosition = position;
            Position = ConvertUnits.ToDisplayUnits(position);
            
            // With an angle, the particle travels 0.5 to maxMovement sim units in that direction
            // at a quarter to half size. Without one it stays put at full size, as the centre drop
            // of a spray does.
            if (movementAngle.HasValue)
            {
                _movement = MyMath.AngleToVector(movementAngle.Value, ConvertUnits.ToDisplayUnits(MyRandom.Instance.NextSingle(0.5f, maxMovement)));
                var scale = MyRandom.Instance.NextSingleInclusive(0.25f, 0.5f);
                _scale = new Vector2(scale, scale);
            }
            else
            {
                _movement = Vector2.Zero;
                _scale = Vector2.One;
            }

            // The timestamp is taken last, so Age and IsActive restart from zero for a reused
            // particle.
            _creationTime = RoughTimerHelper.GetTimestamp();
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (GameOptions.IsBloodDisabled)
                return;
            
            var age = Age;

            if (age >= Lifetime)
                return;
            
            if (_sourceColor != GameOptions.BloodColor)
                SetColor();

            // At age 0.2 s the fraction is 0.5, so the sprite sits halfway along _movement, is
            // drawn at 1.75 times its scale and at half opacity; at 0.4 s it would be fully
            // transparent.
            var agePercentage = age / Lifetime;
            var sizeMultiplier = 1f + agePercentage * 1.5f;
            
            SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Splats/bloodsplat"], Position + _movement * agePercentage, scale: _scale * sizeMultiplier, color: _color * (1f - agePercentage));
        }

        public void Deactivate()
        {
        }
    }
}
