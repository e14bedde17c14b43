/*
 * Draws a short white flash at a fixed world point using the shadow sprite. For the first quarter
 * second it grows from scale 0.5 to twice the radius while fading in, then holds that size and
 * fades out until 1.5 seconds. Age is read from a rough timestamp, so IsActive turns false by
 * itself and Deactivate has nothing to release.
 */
using FarseerPhysics;
using FinalDays.Client.Graphics;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
    public class FlashSplat : ISplat
    {
        private readonly SpriteFrame _sprite;
        private Vector2 _displayPosition;
        /// <summary>
        /// The scale reached at the end of the growth phase: the radius times 2.
        /// </summary>
        private float _maxScale;

        private long _creationTime;
        private float _lifetime;
        private Color _color;

        private float Age => (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime);
        public bool IsActive => Age < _lifetime;

        public Vector2 SimPosition { get; private set; }

        public bool IsAlwaysDrawn => false;

        public FlashSplat()
        {
            _sprite = ContentProvider.ShadowSprite;
        }

        public void Initialise(Vector2 position, float radius)
        {
            SimPosition = position;
            _displayPosition = ConvertUnits.ToDisplayUnits(position);
            _maxScale = radius * 2;
            _lifetime = 1.5f;
            // Draw multiplies this by its own alpha, so the flash peaks at 0.4 opacity.
            _color = Color.White * 0.4f;

            _creationTime = RoughTimerHelper.GetTimestamp();
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (!IsActive)
                return;

            var age = Age;
            float size;
            float alpha;
            // For example, with radius 1 and age 0.125, the fraction is 0.5, the size is 0.5 + 0.5
            // × 1.5 = 1.25 and the alpha is 0.5; at age 0.875 the fraction is 0.625 / 1.25 = 0.5,
            // so the alpha is again 0.5.
            if (age < 0.25f)
            {
                var timeFraction = age / 0.25f; // From 0 to 1
                size = 0.5f + timeFraction * (_maxScale - 0.5f);
                alpha = timeFraction;
            }
            else
            {
                var timeFraction = (age - 0.25f) / (_lifetime - 0.25f); // From 0 to 1
                size = _maxScale;
                alpha = 1 - timeFraction;
            }

            SpriteRender.Draw(spriteBatch, _sprite, _displayPosition, null, 0, new Vector2(size, size), _color * alpha, SpriteEffects.None, 0);
        }

        public void Deactivate()
        {
        }
    }
}
