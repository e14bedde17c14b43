/*
 * A burn mark left around a point. It stretches from its start size to full length in half a
 * second, holds at 0.8 alpha, then fades linearly over the last 15 of its 60 seconds. Initialise
 * randomises the grey shade, width and length and adds a small positional jitter, so instances
 * reused from the pool look different each time.
 */
using FarseerPhysics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Client.Graphics;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
namespace FinalDays.Client.Models.Splats
{
    internal class Scorch : ISplat
    {
        public Vector2 SimPosition { get; private set; }
        public Vector2 Position { get; private set; }
        private Vector2 _startScale;
        private Vector2 _scale;
        private float Rotation { get; set; }
        private Color Color { get; set; }
        /// <summary>
        /// Bottom-centre of the sprite, so the rotation and the long Y scale extend the mark away
        /// from Position.
        /// </summary>
        private Vector2? SpriteOrigin { get; }
        private long _creationTime;
        
        private float Age => (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime);
        
        public bool IsActive => Age < Lifetime;
        public bool IsAlwaysDrawn => false;

        private const float Lifetime = 60f;
        private const float GrowthTime = 0.5f;
        private const float DeathTime = 15f;

        public Scorch(Vector2 position, float angle, float scale)
        {
            var sprite = ContentProvider.SpriteSheet["Splats/scorch"];
            SpriteOrigin = new Vector2(sprite.Centre.X, sprite.Size.Y);
            Initialise(position, angle, scale);
        }

        public void Initialise(Vector2 position, float angle, float scale)
        {
            Position = ConvertUnits.ToDisplayUnits(position);
            
            var color = MyRandom.Instance.NextSingleInclusive(0.75f, 0.9f);
            Color = new Color(color, color, color);
            _creationTime = RoughTimerHelper.GetTimestamp();

            _startScale = new Vector2(MyRandom.Instance.NextSingleInclusive(0.75f, 1f), MyRandom.Instance.NextSingleInclusive(1.25f, 2f));
            
            Rotation = angle;
            
            Position += new Vector2(MyRandom.Instance.Next(-2, 2), MyRandom.Instance.Next(-2, 2));
            // Recomputed from the jittered display position, so the sim position matches where the
            // mark is drawn.
            SimPosition = ConvertUnits.ToSimUnits(Position);

            // Only the Y axis grows with the scale argument. With scale 1 the length gains 1 to 4
            // on top of the 1.25 to 2 start, while the width keeps its 0.75 to 1.
            _scale = _startScale + new Vector2(0, MyRandom.Instance.NextSingleInclusive(1f, 4f) * scale);
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            var age = Age;
            
            if (age >= Lifetime)
                return;

            const float standardAlpha = 0.8f;
            var alpha = standardAlpha;
            var scale = _scale;

            // Growth phase: at age 0.25 s the mark is half-grown from _startScale and drawn at
            // alpha 0.4.
            if (age < GrowthTime)
            {
                var agePercentage = age / GrowthTime;
                alpha = standardAlpha * agePercentage;
                scale = Vector2.Lerp(_startScale, _scale, agePercentage);
            }
            else
            {
                // Fading starts at 45 s. At age 50 the alpha is 0.8 × 10 / 15, about 0.53, and it
                // reaches 0 at 60.
                const float maxDeath = Lifetime - DeathTime;

                if (age > maxDeath)
                    alpha = standardAlpha * ((Lifetime - age) / DeathTime);
            }
            
            SpriteRender.Draw(spriteBatch, ContentProvider.SpriteSheet["Splats/scorch"], Position, SpriteOrigin, Rotation, scale, Color * alpha);
        }
        
        public void Deactivate()
        {
        }
    }
}
