/*
 * Shows a popup that darkens the screen and centres a wrapped message on a gradient box,
 * optionally followed by dots that rotate. The text is wrapped and measured once content is
 * loaded, and that measured size fixes the box and the text position. When the animation is on,
 * each Update rebuilds the shown text from the unwrapped base message plus the rotated dots,
 * without re-measuring. Fading in and out takes 0.2 s.
 */
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    internal class PanelScreen : ScaledGameScreen
    {
        private readonly string _baseMessage;
        private readonly bool _hasAnimatedProgress;
        /// <summary>
        /// The text actually drawn. When the animation is on, it differs from _baseMessage by the
        /// rotating suffix.
        /// </summary>
        private string _message;
        private Texture2D _gradientTexture;
        private Vector2 _totalInnerSize;
        private int _animationCounter;

        private const int HorizontalPadding = 32;
        private const int VerticalPadding = 32;
        /// <summary>
        /// Three dots followed by five spaces, 8 characters in all. Rotating this string moves the
        /// dots across a fixed-width slot.
        /// </summary>
        private const string ProgressString = "...     ";

        public PanelScreen(string message, bool hasAnimatedProgress = false)
        {
            _baseMessage = message;
            _hasAnimatedProgress = hasAnimatedProgress;

            _message = message;
            if (_hasAnimatedProgress)
                _message += ProgressString;

            IsPopup = true;
            TransitionOnTime = System.TimeSpan.FromSeconds(0.2);
            TransitionOffTime = System.TimeSpan.FromSeconds(0.2);
        }

        public override void LoadContent()
        {
            base.LoadContent();

            var content = ScreenManager.Game.Content;
            _gradientTexture = content.LoadRaw<Texture2D>(@"Graphics\gradient");
            // Wrapping needs the screen manager's font, so the initial text is measured here
            // rather than in the constructor.
            SetMessage(_message);
        }

        /// <summary>
        /// The stored base message is left unchanged, so while the animation is on, the next Update
        /// replaces this text with the base message plus dots.
        /// </summary>
        public void SetMessage(string message)
        {
            var font = ScreenManager.Font;
            // Wraps lines at 672 px. The measured size then decides the box size and the centring
            // in Render.
            _message = font.WrapString(message, 672);
            _totalInnerSize = font.MeasureString(_message);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (!_hasAnimatedProgress)
                return;

            // The counter advances once per update and wraps at 8×6 = 48, so each rotation step
            // lasts 6 updates.
            _animationCounter = (_animationCounter + 1) % (ProgressString.Length * 6);
            int index = ProgressString.Length - _animationCounter / 6;
            // Counter 0 gives index 8 and "...     ". Counter 6 gives index 7 and " ...    ", with
            // the last character moved to the front. So the dots shift right by one every 6
            // updates.
            string progress = ProgressString.Substring(index) + ProgressString.Substring(0, index);
            _message = _baseMessage + progress;
        }

        protected override void Render(GameTime gameTime)
        {
            var spriteBatch = ScreenManager.SpriteBatch;
            var font = ScreenManager.Font;

            // Darken the background
            ScreenManager.FadeBackBufferToBlack(TransitionAlpha * 0.7f);

            // Center the message text in the viewport
            var viewport = ScreenManager.GraphicsDevice.Viewport;
            var viewportSize = new Vector2(viewport.Width, viewport.Height);
            // Centres the text using the size measured in SetMessage.
            var textPosition = (viewportSize - _totalInnerSize) / 2;

            // The box has some padding around the text
            var box = new Rectangle(
                (int)textPosition.X - HorizontalPadding,
                (int)textPosition.Y - VerticalPadding,
                (int)_totalInnerSize.X + HorizontalPadding * 2,
                (int)_totalInnerSize.Y + VerticalPadding * 2);
            var color = Color.White * TransitionAlpha;

            spriteBatch.Begin();
            // The gradient box is drawn at 90% of the transition alpha, behind the outlined text.
            spriteBatch.Draw(_gradientTexture, box, Color.White * (0.9f * TransitionAlpha));
            spriteBatch.DrawStringWithBlackOutline(
                 font,
                 _message,
                 textPosition,
                 color);
            spriteBatch.End();
        }
    }
}
