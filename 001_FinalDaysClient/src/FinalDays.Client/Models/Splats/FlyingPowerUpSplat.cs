/*
 * Animates a collected power-up icon in screen space for one second, sweeping sideways and then
 * off the right edge near the top of the screen. It also briefly draws a coloured pulse around the
 * player. Screen coordinates are computed in Draw and recomputed whenever the viewport size
 * changes; Initialise zeroes the stored size to force this on the first draw. Each frame the
 * screen point is converted through the camera before drawing.
 */
using System;
using FarseerPhysics;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.World;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.PowerUps;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
    internal class FlyingPowerUpSplat : ISplat
    {
        private readonly GameWorld _gameWorld;

        /// <summary>
        /// The viewport size the stored coordinates were computed for; zero means they have not
        /// been computed yet.
        /// </summary>
        private int _screenWidth;
        private int _screenHeight;

        private Player _owner;
        /// <summary>
        /// SimPosition is fixed at pick-up, so the path always starts from where the player stood
        /// then.
        /// </summary>
        private Vector2 _startPosition;
        private Vector2 _endPosition;
        private float _leftPosition;
        private SpriteFrame _sprite;
        private Color _color;

        private long _creationTime;
        private const float Lifetime = 1;

        private Vector2 _position;

        private float Age => (float)RoughTimerHelper.GetSecondsElapsedSince(_creationTime);

        public bool IsActive => Age < Lifetime;
        public Vector2 SimPosition { get; private set; }
        public bool IsAlwaysDrawn => true;

        public FlyingPowerUpSplat(GameWorld gameWorld)
        {
            _gameWorld = gameWorld;
        }

        public void Initialise(Player owner, PowerUpType powerUpType)
        {
            _owner = owner;
            SimPosition = owner.Body.Position;
            _screenWidth = 0;
            _screenHeight = 0;

            // The power-up type picks both the sprite and the pulse colour.
            var powerUpDetail = PowerUpDetails.Get(powerUpType);

            _sprite = ContentProvider.SpriteSheet["Objects/" + powerUpDetail.SpriteName];
            _color = powerUpDetail.Color;

            _creationTime = RoughTimerHelper.GetTimestamp();
        }

        private void UpdateCoordinates()
        {
            var viewportSize = _gameWorld.Renderer.ViewportSize;
            _screenWidth = viewportSize.Width;
            _screenHeight = viewportSize.Height;

            var verticalY = 75 * _gameWorld.Renderer.UiScale;
            _startPosition = _gameWorld.Camera.GetScreenPosition(ConvertUnits.ToDisplayUnits(SimPosition));
            // For example, with a screen width of 1000, a start x of 800 gives min(800, 500) - 250
            // = 250, and a start x of 200 gives -50.
            _leftPosition = Math.Min(_startPosition.X, _screenWidth / 2f) - _screenWidth / 4f; // Left if start is on left of screen, mid if start is on right of screen
            // The end point is 50 UI-scaled pixels past the right edge and 75 UI-scaled pixels
            // down, so the icon leaves the screen.
            _endPosition = new Vector2(_screenWidth + 50 * _gameWorld.Renderer.UiScale, verticalY);
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            float age = Age;
            if (age >= Lifetime)
                return;

            var viewportSize = _gameWorld.Renderer.ViewportSize;
            // A size mismatch also covers the first frame after Initialise, when the stored size
            // is zero.
            if (_screenWidth != viewportSize.Width || _screenHeight != viewportSize.Height)
                UpdateCoordinates();

            var timeFraction = age / Lifetime; // From 0 to 1
            // For the first two thirds of the second, alpha is 1, scale eases from 1 to 2, and x
            // swings out to _leftPosition and back along sin(0..π). In the last third, x eases
            // toward the end point and alpha falls to 0.25. y eases toward the end point over the
            // whole second.
            float alpha = timeFraction < 2.0f / 3.0f ? 1 : 1 - (MyMath.FastSin((timeFraction - 2.0f / 3.0f) / (1.0f / 3.0f) * MathHelper.PiOver2) * 0.75f);
            float scale = timeFraction < 2.0f / 3.0f ? 1 + MyMath.FastSin(timeFraction / (2.0f / 3.0f) * MathHelper.PiOver2) : 2;
            float x = timeFraction < 2.0f / 3.0f
                          ? MathHelper.Lerp(_startPosition.X, _leftPosition, MyMath.FastSin(timeFraction / (2.0f / 3.0f) * MathHelper.Pi))
                          : MathHelper.Lerp(_startPosition.X, _endPosition.X, MyMath.FastSin((timeFraction - 2.0f / 3.0f) / (1.0f / 3.0f) * MathHelper.PiOver2));
            float y = MathHelper.Lerp(_startPosition.Y, _endPosition.Y, MyMath.FastSin(timeFraction * MathHelper.PiOver2));

            // The path is worked out in screen pixels and converted through the current camera on
            // every frame, so camera movement does not bend it.
            _position = _gameWorld.Camera.GetCameraPosition(new Vector2(x, y));

            SpriteRender.Draw(spriteBatch, _sprite, _position, null, 0, new Vector2(scale, scale), Color.White * alpha, SpriteEffects.None, 0);

            // The pulse needs a live player; Deactivate clears the owner, which also stops it.
            if (_owner == null || !_owner.IsEnabled)
                return;

            // The pulse lasts the first half second; for example, at 0.25 s the sine is 1, giving
            // alpha 0.5 and scale 5, and by 0.5 s it is back to scale 1 and alpha 0.
            timeFraction = age / 0.5f; // From 0 to 1
            if (timeFraction > 1)
                return;

            scale = MyMath.FastSin(timeFraction * MathHelper.Pi);

            alpha = scale * 0.5f;
            scale = 1 + scale * 4;
            SpriteRender.Draw(spriteBatch, ContentProvider.ShadowSprite, ConvertUnits.ToDisplayUnits(_owner.Body.Position), null, 0, new Vector2(scale, scale), _color * alpha, SpriteEffects.None, 0);
        }

        public void Deactivate()
        {
            // Clears the player reference so the pooled splat does not keep it.
            _owner = null;
        }
    }
}
