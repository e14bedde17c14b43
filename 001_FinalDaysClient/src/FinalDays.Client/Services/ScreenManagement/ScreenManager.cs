using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Graphics;
using FinalDays.Client.Models.Screens;
using FinalDays.Client.Services.Audio;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.ScreenManagement
{
    /// <summary>
    /// The screen manager is a component which manages one or more GameScreen instances. It maintains a stack of
    /// screens, calls their Update and Draw methods at the appropriate times, and automatically routes input to the
    /// topmost active screen.
    /// The frame is composed in MainRenderTarget (full resolution): plain screens draw into it directly, scaled
    /// screens draw into ScaledRenderTarget (user-interface resolution), which is then scaled onto it. At the end of
    /// Draw, MainRenderTarget is copied onto the back buffer with the brightness (gamma) correction.
    /// </summary>
    class ScreenManager : DrawableGameComponent
    {
        private readonly List<GameScreen> _screens = new List<GameScreen>();
        private readonly List<GameScreen> _screensToUpdate = new List<GameScreen>();

        private bool _isInitialized;
        private FullScreenScaler _scaler;
        private Texture2D _blankTexture;

        public GraphicsDeviceManager GraphicsDeviceManager { get; }
        public WindowManager WindowManager { get; }

        public SpriteBatch SpriteBatch { get; private set; }
        public SpriteFont Font => ContentProvider.MediumFont;

        public MenuInputState InputState { get; } = new MenuInputState();
        public SoundPlayer MenuSoundPlayer => SoundPlayer.Instance;

        /// <summary>
        /// Full resolution target the frame is composed in (the world is drawn into it).
        /// </summary>
        public RenderTarget2D MainRenderTarget { get; private set; }

        /// <summary>
        /// User-interface resolution target (GameOptions.ScreenWidth x ScreenHeight) that scaled screens draw into.
        /// </summary>
        public RenderTarget2D ScaledRenderTarget { get; private set; }

        /// <summary>
        /// Size of a user-interface pixel in back buffer pixels.
        /// </summary>
        public float RenderTargetScale => MainRenderTarget != null && ScaledRenderTarget != null
            ? (float)MainRenderTarget.Width / ScaledRenderTarget.Width
            : GameOptions.ActualScreenScale;

        public ScreenManager(Game game, GraphicsDeviceManager graphicsDeviceManager, WindowManager windowManager) : base(game)
        {
            GraphicsDeviceManager = graphicsDeviceManager;
            WindowManager = windowManager;
        }

        public override void Initialize()
        {
            base.Initialize();

            _isInitialized = true;
        }

        protected override void LoadContent()
        {
            SpriteBatch = new SpriteBatch(GraphicsDevice);
            _blankTexture = new Texture2D(GraphicsDevice, 1, 1);
            _blankTexture.SetData(new[] { Color.White });

            foreach (var screen in _screens)
            {
                screen.LoadContent();
            }
        }

        protected override void UnloadContent()
        {
            foreach (var screen in _screens)
            {
                screen.UnloadContent();
            }
        }

        public override void Update(GameTime gameTime)
        {
            // Make a copy of the master screen list, to avoid confusion if the process of updating one screen adds
            // or removes others.
            _screensToUpdate.Clear();
            _screensToUpdate.AddRange(_screens);

            var otherScreenHasFocus = !Game.IsActive;
            var coveredByOtherScreen = false;

            // Loop as long as there are screens waiting to be updated.
            while (_screensToUpdate.Count > 0)
            {
                // Pop the topmost screen off the waiting list.
                var screen = _screensToUpdate[_screensToUpdate.Count - 1];
                _screensToUpdate.RemoveAt(_screensToUpdate.Count - 1);

                screen.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

                if (screen.ScreenState == ScreenState.TransitionOn || screen.ScreenState == ScreenState.Active)
                {
                    // If this is the first active screen we came across, give it a chance to handle input.
                    if (!otherScreenHasFocus)
                    {
                        screen.HandleInput(InputState);
                        otherScreenHasFocus = true;
                    }

                    // If this is an active non-popup, inform any subsequent screens that they are covered by it.
                    if (!screen.IsPopup)
                    {
                        coveredByOtherScreen = true;
                    }
                }
            }
        }

        public override void Draw(GameTime gameTime)
        {
            RefreshRenderTargets();

            GraphicsDevice.SetRenderTarget(MainRenderTarget);
            GraphicsDevice.Clear(Color.Black);

            foreach (var screen in _screens.ToArray())
            {
                if (screen.ScreenState == ScreenState.Hidden)
                {
                    continue;
                }

                screen.Draw(gameTime);
            }

            // Present the composed frame with the brightness setting applied.
            GraphicsDevice.SetRenderTarget(null);
            var gammaEffect = ContentProvider.GammaCorrectEffect;
            gammaEffect?.Parameters["Gamma"]?.SetValue(GameOptions.Gamma);
            SpriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Opaque, SamplerState.PointClamp, null, null, gammaEffect);
            SpriteBatch.Draw(MainRenderTarget, GraphicsDevice.Viewport.Bounds, Color.White);
            SpriteBatch.End();
        }

        /// <summary>
        /// Scales ScaledRenderTarget (just drawn by a scaled screen) onto MainRenderTarget.
        /// </summary>
        public void PresentScaledRenderTarget()
        {
            GraphicsDevice.SetRenderTarget(MainRenderTarget);
            if (_scaler == null)
            {
                _scaler = new FullScreenScaler(GraphicsDevice);
            }
            _scaler.AutoScaleUi(ScaledRenderTarget, RenderTargetScale);
        }

        private void RefreshRenderTargets()
        {
            var presentationParameters = GraphicsDevice.PresentationParameters;
            int mainWidth = presentationParameters.BackBufferWidth;
            int mainHeight = presentationParameters.BackBufferHeight;
            if (MainRenderTarget == null || MainRenderTarget.Width != mainWidth || MainRenderTarget.Height != mainHeight)
            {
                MainRenderTarget?.Dispose();
                MainRenderTarget = new RenderTarget2D(GraphicsDevice, mainWidth, mainHeight, false, SurfaceFormat.Color, DepthFormat.Depth24Stencil8, 0, RenderTargetUsage.PreserveContents);
            }

            int scaledWidth = GameOptions.ScreenWidth > 0 ? GameOptions.ScreenWidth : mainWidth;
            int scaledHeight = GameOptions.ScreenHeight > 0 ? GameOptions.ScreenHeight : mainHeight;
            if (ScaledRenderTarget == null || ScaledRenderTarget.Width != scaledWidth || ScaledRenderTarget.Height != scaledHeight)
            {
                Logger.Instance.Debug($"Creating scaled render target: {scaledWidth}x{scaledHeight} (main: {mainWidth}x{mainHeight})");
                ScaledRenderTarget?.Dispose();
                ScaledRenderTarget = new RenderTarget2D(GraphicsDevice, scaledWidth, scaledHeight, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);
            }
        }

        /// <summary>
        /// Adds a new screen to the screen manager.
        /// </summary>
        public void AddScreen(GameScreen screen, PlayerIndex? controllingPlayer = null)
        {
            Logger.Instance.Debug($"ScreenManager.AddScreen: {screen.GetType().Name} (controlling player: {(controllingPlayer.HasValue ? ((int)controllingPlayer.Value).ToString() : "any")})");

            screen.ControllingPlayer = controllingPlayer;
            screen.ScreenManager = this;
            screen.IsExiting = false;

            // Make sure the render targets exist before the screen lays itself out.
            if (GraphicsDevice != null)
            {
                RefreshRenderTargets();
            }

            // If we have a graphics device, tell the screen to load content.
            if (_isInitialized)
            {
                screen.LoadContent();
            }

            _screens.Add(screen);
        }

        /// <summary>
        /// Removes a screen from the screen manager. Normally GameScreen.ExitScreen is used instead, so that the screen
        /// can gradually transition off rather than just being instantly removed.
        /// </summary>
        public void RemoveScreen(GameScreen screen)
        {
            // If we have a graphics device, tell the screen to unload content.
            if (_isInitialized)
            {
                screen.UnloadContent();
            }

            _screens.Remove(screen);
            _screensToUpdate.Remove(screen);
        }

        /// <summary>
        /// Removes every screen at once (used when the game exits).
        /// </summary>
        public void RemoveAllScreens()
        {
            foreach (var screen in _screens.ToArray())
            {
                RemoveScreen(screen);
            }
        }

        /// <summary>
        /// A copy of the screen stack, bottom first.
        /// </summary>
        public GameScreen[] GetScreens()
        {
            return _screens.ToArray();
        }

        /// <summary>
        /// Returns to the game: exits every screen above the topmost GameplayScreen.
        /// </summary>
        public void Resume()
        {
            int gameplayIndex = _screens.FindLastIndex(s => s is GameplayScreen);
            for (int i = _screens.Count - 1; i > gameplayIndex; i--)
            {
                _screens[i].ExitScreen();
            }
        }

        public void ExitGame()
        {
            Logger.Instance.Info("Exiting game");
            Game.Exit();
        }

        /// <summary>
        /// Draws a translucent black fullscreen sprite, used for fading screens in and out, and for darkening the
        /// background behind popups.
        /// </summary>
        public void FadeBackBufferToBlack(float alpha)
        {
            var viewport = GraphicsDevice.Viewport;

            SpriteBatch.Begin();
            SpriteBatch.Draw(_blankTexture, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.Black * alpha);
            SpriteBatch.End();
        }

        /// <summary>
        /// The mouse position in user-interface (scaled) coordinates.
        /// </summary>
        public Point GetMousePosition()
        {
            var position = InputHandler.MouseWindowPosition;
            float scale = RenderTargetScale;
            return new Point((int)(position.X / scale), (int)(position.Y / scale));
        }
    }
}
