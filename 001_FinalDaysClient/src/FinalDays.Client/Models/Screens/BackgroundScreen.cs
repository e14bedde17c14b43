/*
 * Draws a full-screen animated backdrop and starts the title track. When Program.IsWmpInstalled is
 * true, it loops a muted video under a jittering additive noise layer and fixed scanlines;
 * otherwise it shows a still image with a fog texture drifting over it. LoadContent picks the mode
 * and sets _hasVideoBackground, which Update, Draw and UnloadContent then branch on, so
 * LoadContent must run before them. Update advances one shared counter, which paces the noise
 * jumps in the video mode and the fog drift in the still mode. Every layer fades with
 * TransitionAlpha.
 */
using System;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Media;

namespace FinalDays.Client.Models.Screens
{
    class BackgroundScreen : GameScreen
    {
        /// <summary>
        /// Warm tint for the fog layer in the still-image mode.
        /// </summary>
        private static readonly Color EffectColor = new Color(255, 224, 192);
        private ContentManager _content;

        private bool _hasVideoBackground;

        private Texture2D _backgroundTexture;
        private Texture2D _noiseTexture;
        private Texture2D _scanlinesTexture;
        private Texture2D _effectTexture;

        private int _updateCounter;
        private int _lastFrame;
        private Point _noiseOffset;
        private Point _effectOffset;

        /// <summary>
        /// Static, so every instance shares one video and one player. Later LoadContent calls reuse
        /// them instead of loading or creating them again.
        /// </summary>
        private static Video _video;
        private static VideoPlayer _videoPlayer;

        public BackgroundScreen()
        {
            TransitionOnTime = TimeSpan.FromSeconds(1.0);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
        }
 
        public override void LoadContent()
        {
            // The manager is kept across reloads; UnloadContent empties it but leaves it usable
            // for the next LoadContent.
            if(_content == null)
                _content = new ContentManager(ScreenManager.Game.Services, "Content");

            if (Program.IsWmpInstalled)
            {
                _hasVideoBackground = true;

                _noiseTexture = _content.LoadRaw<Texture2D>("Textures\\noise");
                _scanlinesTexture = _content.LoadRaw<Texture2D>("Textures\\scanlines");

                if (_video == null)
                    _video = ScreenManager.Game.Content.Load<Video>("Video\\Background");
                if (_videoPlayer == null)
                    _videoPlayer = new VideoPlayer() { Volume = 0.0f, IsLooped = true };

                _videoPlayer.Play(_video);
            }
            else
            {
                _backgroundTexture = _content.LoadRaw<Texture2D>("Graphics\\background");
                _effectTexture = ContentProvider.FogTexture;
            }

            SongManager.Instance.Play(ContentProvider.TitleTrack);
        }

        public override void UnloadContent()
        {
            // Only the video mode started the player, so only that mode stops it. The player is
            // kept for reuse, not discarded.
            if(_hasVideoBackground)
                _videoPlayer.Stop();

            _content.Unload();
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Passes false for coveredByOtherScreen, so the base update never treats this backdrop
            // as covered by the screens drawn over it.
            base.Update(gameTime, otherScreenHasFocus, false);

            // Resets to 0 near Int32.MaxValue instead of overflowing, so the modulo and division
            // pacing below keeps working on non-negative values.
            if (_updateCounter < Int32.MaxValue - 7)
                _updateCounter++;
            else
                _updateCounter = 0;

            if (!_hasVideoBackground)
            {
                // The fog moves one texel right every 4th update and one down every 6th, wrapping
                // at the texture size. For example, a 256-wide texture returns to X=0 after 1024
                // updates.
                if (_updateCounter % 4 == 0)
                    _effectOffset.X = (_effectOffset.X + 1) % _effectTexture.Width;

                if (_updateCounter % 6 == 0)
                    _effectOffset.Y = (_effectOffset.Y + 1) % _effectTexture.Height;
            }
        }

        public override void Draw(GameTime gameTime)
        {
            if (_hasVideoBackground)
                DrawVideoBackground();
            else
                DrawStaticBackground();
        }

        private void DrawVideoBackground()
        {
            var spriteBatch = ScreenManager.SpriteBatch;
            var viewport = ScreenManager.GraphicsDevice.Viewport;
            var frame = new Rectangle(0, 0, viewport.Width, viewport.Height);

            // Only reads a frame while the player is actually playing and has a video assigned.
            if (_videoPlayer.State == MediaState.Playing && _videoPlayer.Video != null)
            {
                var texture = _videoPlayer.GetTexture();
                var bounds = FitTo(texture.Width, texture.Height, viewport.Width, viewport.Height);

                spriteBatch.Begin();
                spriteBatch.Draw(texture, bounds, Color.White * (0.375f * TransitionAlpha));
                spriteBatch.End();
            }

            // The noise jumps once per tick: every 4 updates when locked to 30fps, otherwise every
            // 3. Each jump adds a random step from MyRandom between 128 and 384 on each axis,
            // wrapped below 512.
            var tick = _updateCounter / (GameOptions.VideoOptions.IsLockedTo30fps ? 4 : 3);
            if (tick != _lastFrame)
            {
                _lastFrame = tick;
                _noiseOffset = new Point((_noiseOffset.X + MyRandom.Instance.Next(128, 384)) % 512, (_noiseOffset.Y + MyRandom.Instance.Next(128, 384)) % 512);
            }

            // Sizes the source rectangle to the screen's aspect so the noise isn't stretched. For
            // a 1920x1080 screen and a 512-wide texture, staticWidth is 910, giving a 910x512
            // source that LinearWrap tiles.
            var staticWidth = Convert.ToInt32(((double)frame.Width / frame.Height) * _noiseTexture.Width);
            var offset = new Rectangle(_noiseOffset, frame.Width >= frame.Height ? new Point(staticWidth, _noiseTexture.Width) : new Point(_noiseTexture.Width, staticWidth));

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.LinearWrap, null, null, null, null);
            spriteBatch.Draw(_noiseTexture, frame, offset, Color.White * (0.375f * TransitionAlpha));
            spriteBatch.End();

            spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearWrap, null, null, null, null);
            // Uses the same source size as the noise but always at the origin, so the scanlines
            // stay still while the noise jitters.
            spriteBatch.Draw(_scanlinesTexture, frame, new Rectangle(0, 0, offset.Width, offset.Height), Color.White * TransitionAlpha);
            spriteBatch.End();
        }

        private void DrawStaticBackground()
        {
            var spriteBatch = ScreenManager.SpriteBatch;
            var viewport = ScreenManager.GraphicsDevice.Viewport;
            var frame = new Rectangle(0, 0, viewport.Width, viewport.Height);

            var bounds = FitTo(_backgroundTexture.Width, _backgroundTexture.Height, viewport.Width, viewport.Height);
            spriteBatch.Begin();
            spriteBatch.Draw(_backgroundTexture, bounds, Color.White * (0.375f * TransitionAlpha));
            spriteBatch.End();
            
            var staticWidth = Convert.ToInt32(((double)frame.Width/frame.Height) * _effectTexture.Width);
            var offset = new Rectangle(_effectOffset, frame.Width >= frame.Height ? new Point(staticWidth, _effectTexture.Width) : new Point(_effectTexture.Width, staticWidth));

            spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Additive, SamplerState.LinearWrap, null, null, null, null);
            spriteBatch.Draw(_effectTexture, frame, offset, EffectColor * (0.375f * TransitionAlpha));
            spriteBatch.End();
        }

        /// <summary>
        /// Scales the source to fill the destination width; if that leaves the height short, it
        /// scales to the height instead, then centres the result so any overflow is cropped evenly.
        /// For example, 1024x768 into 1920x1080 gives stretch 1.875 and height 1440, so the result
        /// is (0, -180, 1920, 1440).
        /// </summary>
        private static Rectangle FitTo(int sourceWidth, int sourceHeight, int destinationWidth, int destinationHeight)
        {
            var stretch = (float)destinationWidth / (float)sourceWidth;

            var width = destinationWidth;
            var height = Convert.ToInt32(stretch * sourceHeight);

            if (height < destinationHeight)
            {
                width = Convert.ToInt32(((float)destinationHeight / (float)sourceHeight) * sourceWidth);
                height = destinationHeight;
            }

            return new Rectangle((destinationWidth - width)/2, (destinationHeight - height)/2, width, height);
        }
    }
}
