/*
 * Shows a coloured message that pops up from a world point, swings to a point one third down the
 * screen, then eases to the top centre while fading. The first 0.75 seconds grow and brighten the
 * text along a curved path, and the rest of the lifetime shrinks and fades it. Reset restarts the
 * animation from a new position while keeping the text and colour. As in the other flying splats,
 * screen coordinates are computed lazily and again whenever the viewport size changes.
 */
using System;
using FarseerPhysics;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
    internal class FlyingTextSplat : ISplat
    {
        private static readonly SpriteFont Font = ContentProvider.LargeFont;
        public static readonly Color BonusColor = Color.Gold;
        public static readonly Color AchievementColor = new Color(160, 255, 0);
        public static readonly Color PersonalBestColor = new Color(255, 96, 0);
        public static readonly Color InfoColor = Color.White;

        private readonly GameWorld _gameWorld;

        private int _screenWidth;
        private int _screenHeight;

        private Vector2 _startPosition;
        /// <summary>
        /// The screen point where the first phase ends: centred horizontally and one third of the
        /// way down.
        /// </summary>
        private Vector2 _midPosition;
        private Vector2 _endPosition;
        private string _text;
        private Vector2 _origin;
        private Color _color;

        private long _creationTime;
        public const float BaseLifetime = 2.5f;
        private float _lifetime;
        /// <summary>
        /// X sets the sideways bulge and Y the vertical bulge of the first phase.
        /// </summary>
        private Vector2 _curveAmount;

        private Vector2 _position;

        private float Age => (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime);

        public bool IsActive => Age < _lifetime;
        public Vector2 SimPosition { get; private set; }
        public bool IsAlwaysDrawn => true;

        public FlyingTextSplat(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
        }

        public void Initialise(Vector2 position, string text, Color color)
        {
            SimPosition = position;
            _screenWidth = 0;
            _screenHeight = 0;

            _text = text;
            _origin = Font.MeasureString(_text) / 2;

            _color = color;

            _lifetime = BaseLifetime;
            _creationTime = RoughTimerHelper.GetTimestamp();
        }

        /// <summary>
        /// Keeps the text, colour and lifetime; zeroing the stored size forces the path to be
        /// recalculated from the new position.
        /// </summary>
        public void Reset(Vector2 position)
        {
            SimPosition = position;
            _screenWidth = 0;
            _screenHeight = 0;

            _creationTime = RoughTimerHelper.GetTimestamp();
        }

        private void UpdateCoordinates()
        {
            var viewportSize = _gameWorld.Renderer.ViewportSize;
            _screenWidth = viewportSize.Width;
            _screenHeight = viewportSize.Height;

            _startPosition = _gameWorld.Camera.GetScreenPosition(ConvertUnits.ToDisplayUnits(SimPosition));
            _midPosition = new Vector2(_screenWidth * 0.5f, _screenHeight * 0.333f);

            // For example, with a width of 1000, x = 250 gives -0.5, x = 750 gives 0.5, and either
            // edge gives 0.
            _curveAmount.X = MathHelper.Clamp(_startPosition.X / _screenWidth, 0, 1) * 2;
            if (_curveAmount.X > 1)
                _curveAmount.X = 1 - (_curveAmount.X - 1);
            else
                _curveAmount.X = -1 * _curveAmount.X;

            // A start at the top of the screen gives 1, and a start at the bottom gives 0.
            _curveAmount.Y = 1 - MathHelper.Clamp(_startPosition.Y / _screenHeight, 0, 1);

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

            float alpha;
            float angle;
            float scale;
            // In phase one, a quarter sine goes from 0 to 1, so alpha rises from 0.25 to 1 and
            // scale from 0.25 to 1.5. The squared fraction makes the movement start slowly.
            if (age < 0.75f)
            {
                var timeFraction = age / 0.75f; // From 0 to 1
                angle = MyMath.FastSin(timeFraction * 0.5f * MathHelper.Pi);
                alpha = 0.25f + angle * 0.75f;
                scale = 0.25f + angle * 1.25f;

                _position = _gameWorld.Camera.GetCameraPosition(Vector2.Lerp(_startPosition, _midPosition, MyMath.Sqr(timeFraction)));

                // A half sine peaks halfway, adding up to 64 units sideways and 384 ×
                // _curveAmount.Y vertically, and returns to zero so phase two starts exactly at
                // _midPosition.
                angle = MyMath.FastSin(timeFraction * MathHelper.Pi);
                _position.X += _curveAmount.X * angle * 64;
                _position.Y += _curveAmount.Y * angle * 384;
            }
            else
            {
                // For example, with a lifetime of 2.5 and an age of 1.625, the fraction is 0.5 and
                // the angle is sin(0.75π) ≈ 0.71, giving alpha 0.71 and scale 1.35. At the end,
                // sin(π) = 0, so alpha is 0 and scale is 1.
                var timeFraction = (age - 0.75f) / (_lifetime - 0.75f); // From 0 to 1
                angle = MyMath.FastSin((0.5f + 0.5f * timeFraction) * MathHelper.Pi);
                alpha = 0 + angle * 1;
                scale = 1 + angle * 0.5f;

                // The 1.35 power makes the move toward the end point start slowly and speed up.
                _position = _gameWorld.Camera.GetCameraPosition(Vector2.Lerp(_midPosition, _endPosition, MathF.Pow(timeFraction, 1.35f)));
            }

            // Dividing by the camera scale over UiScale ties the text size to UiScale rather than
            // to camera zoom.
            scale /= _gameWorld.Camera.GetCameraScale() / _gameWorld.Renderer.UiScale;

            spriteBatch.DrawStringWithBlackOutline(Font, _text, _position, _color * alpha, 0, _origin, scale, SpriteEffects.None, 0);
        }

        public void Deactivate()
        {
        }
    }
}
