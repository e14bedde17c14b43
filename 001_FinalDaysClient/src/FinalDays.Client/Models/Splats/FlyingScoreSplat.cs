/*
 * Shows a score number that flies in screen space from where it was earned to the top centre,
 * growing and brightening on a sideways arc. Each new score lengthens its own lifetime by the
 * shared ScoreManager.ScoreOffset and then raises that offset by 3, so scores created close
 * together travel for longer. Screen coordinates are computed on the first draw and again whenever
 * the viewport size changes.
 */
using FarseerPhysics;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
    internal class FlyingScoreSplat : ISplat
    {
        private static readonly SpriteFont Font = ContentProvider.LargeFont;

        private readonly GameWorld _gameWorld;

        private int _screenWidth;
        private int _screenHeight;

        private Vector2 _startPosition;
        private Vector2 _endPosition;
        private string _text;
        private Vector2 _origin;

        private long _creationTime;
        private const float BaseLifetime = 1;
        private float _lifetime;
        private const float MaxCurveDistance = 128;
        private float _curveAmount;

        private Vector2 _position;

        private float Age => (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime);

        public bool IsActive => Age < _lifetime;
        public Vector2 SimPosition { get; private set; }
        public bool IsAlwaysDrawn => true;

        /// <summary>
        /// The constructor initialises at once; Initialise can be called again to reuse the object.
        /// </summary>
        public FlyingScoreSplat(GameWorld gameWorld, Vector2 position, int score)
        {
            _gameWorld = gameWorld;
            Initialise(position, score);
        }

        public void Initialise(Vector2 position, int score)
        {
            SimPosition = position;
            _screenWidth = 0;
            _screenHeight = 0;

            _text = score.ToString();
            _origin = Font.MeasureString(_text) / 2;
            // For example, an offset of 0 gives 1 second, and an offset of 60 gives 1 + 60 × 5 /
            // 300 = 2 seconds. This method only adds to the offset.
            _lifetime = BaseLifetime + _gameWorld.ScoreManager.ScoreOffset * (5.0f / 300.0f);
            _gameWorld.ScoreManager.ScoreOffset += 3;
            _creationTime = RoughTimerHelper.GetTimestamp();
        }

        private void UpdateCoordinates()
        {
            var viewportSize = _gameWorld.Renderer.ViewportSize;
            _screenWidth = viewportSize.Width;
            _screenHeight = viewportSize.Height;

            _startPosition = _gameWorld.Camera.GetScreenPosition(ConvertUnits.ToDisplayUnits(SimPosition));
            // For example, with a width of 1000, x = 250 gives 0.5, then -0.5; x = 750 gives 1.5,
            // then 0.5; and both edges give 0. The arc bows away from the centre line, and its
            // size is largest for starts near the centre.
            _curveAmount = MathHelper.Clamp(_startPosition.X / _screenWidth, 0, 1) * 2;
            if (_curveAmount > 1)
                _curveAmount = 1 - (_curveAmount - 1);
            else
                _curveAmount = -1 * _curveAmount;

            // The target height is 15 plus the medium font height plus half the large font's line
            // height, scaled by UiScale.
            var verticalY = 15 + ContentProvider.MediumFontHeight + ContentProvider.LargeFont.MeasureString("H").Y / 2;
            _endPosition = new Vector2(_screenWidth / 2f, verticalY * _gameWorld.Renderer.UiScale);
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            float age = Age;
            if (age >= _lifetime)
                return;

            var viewportSize = _gameWorld.Renderer.ViewportSize;
            if (_screenWidth != viewportSize.Width || _screenHeight != viewportSize.Height)
                UpdateCoordinates();

            var timeFraction = age / _lifetime; // From 0 to 1

            // Alpha rises from 0.25 to 0.75. Scale rises from 0.25 to 1 and is divided by the
            // camera scale over UiScale, so zooming does not change the on-screen size.
            float alpha = 0.25f + timeFraction * 0.5f;
            float scale = (0.25f + timeFraction * 0.75f) / (_gameWorld.Camera.GetCameraScale() / _gameWorld.Renderer.UiScale);

            _position = _gameWorld.Camera.GetCameraPosition(Vector2.Lerp(_startPosition, _endPosition, timeFraction));
            // The sine is zero at both ends, so the sideways offset peaks at mid-flight with size
            // MaxCurveDistance × _curveAmount.
            _position.X += _curveAmount * MyMath.FastSin(timeFraction * MathHelper.Pi) * MaxCurveDistance;

            XnaFrameworkExtensions.DrawString(spriteBatch, Font, _text, _position, Color.White * alpha, 0, _origin, scale, SpriteEffects.None, 0);
        }

        public void Deactivate()
        {
        }
    }
}
