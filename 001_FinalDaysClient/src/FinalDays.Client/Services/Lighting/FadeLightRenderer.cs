/*
 * A static light that stays at full strength for onDuration seconds and then fades linearly to
 * zero over fadeDuration. Timing comes from a timestamp taken in Initialise rather than from frame
 * counts, and IsInactive reads the same clock, so the light expires on time even if Update is not
 * called.
 */
using FinalDays.Client.Services.World;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.Lighting
{
    internal class FadeLightRenderer : LightSourceRenderer
    {
        private float _onDuration;
        private float _fadeDuration;
        private long _creationTime;

        public override bool IsInactive
        {
            get { return RoughTimerHelper.GetSecondsElapsedSince(_creationTime) >= _onDuration + _fadeDuration; }
        }

        public FadeLightRenderer(GameWorld gameWorld)
            : base(gameWorld)
        {
        }

        public void Initialise(Vector2 position, float radius, Color color, float onDuration, float fadeDuration)
        {
            // The base initialisation is always given the Static effect; the fade here only alters
            // Strength.
            Initialise(position, radius, color, LightingEffect.Static);

            _onDuration = onDuration;
            _fadeDuration = fadeDuration;

            _creationTime = RoughTimerHelper.GetTimestamp();
        }

        public override void Update()
        {
            float duration = (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime);

            if (duration < _onDuration)
            {
                Strength = 1f;
            }
            else
            {
                duration -= _onDuration;
                // This check comes before the division, so a fadeDuration of 0 yields 0 instead of
                // dividing by zero.
                if (duration >= _fadeDuration)
                {
                    Strength = 0f;
                }
                else
                {
                    // For example, with onDuration 1, fadeDuration 2 and 2 seconds elapsed,
                    // duration is 1 and Strength is 0.5.
                    Strength = 1f - duration / _fadeDuration;
                }
            }
        }
    }
}
