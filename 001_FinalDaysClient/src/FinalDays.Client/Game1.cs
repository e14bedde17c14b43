/*
 * Runs the game loop for the client, using its own 60 Hz tick timer instead of the framework's
 * fixed timestep. The constructor sets up the window, the graphics device manager and the input
 * and screen-manager components. LoadContent then picks windowed or scaled borderless fullscreen,
 * loads content and shows the first screen. Each Update runs as many 60 Hz ticks as the timer says
 * are due, using a synthetic GameTime. It then decides whether to skip drawing, to cap or halve
 * the frame rate, and counts frames it could not show. Draw and EndDraw add the version and debug
 * overlay, time presentation and handle Steam join requests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Text;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.ValueMeasurers;
using FinalDays.Client.Graphics;
using FinalDays.Client.Graphics.DynamicFont;
using FinalDays.Client.Models;
using FinalDays.Client.Models.Screens;
using FinalDays.Client.Services;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.World;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client
{
    public class Game1 : Game
    {
        /// <summary>
        /// Applied to the device in PreparingDeviceSettings, which runs when the device manager
        /// creates the device.
        /// </summary>
        private readonly GraphicsProfile _graphicsProfile;
        private readonly GraphicsDeviceManager _graphics;
        private readonly WindowManager _windowManager;
        private SpriteBatch _spriteBatch;
        private ScreenManager _screenManager;

        private readonly string _versionString;
        /// <summary>
        /// Measured once in LoadContent, after the debug font is loaded, so Draw can centre the
        /// version text without measuring it every frame.
        /// </summary>
        private Vector2 _versionStringSize;

        /// <summary>
        /// Cleared and refilled on each Draw, so the debug line does not build a new string every
        /// frame.
        /// </summary>
        private readonly StringBuilder _stringBuilder = new StringBuilder();
        /// <summary>
        /// Incremented on every Update call, including calls that run no tick, so it reports the
        /// raw loop rate.
        /// </summary>
        private readonly UpdateFrequency _gameSpeed = new UpdateFrequency(0.5f);
        /// <summary>
        /// Incremented once per presented frame in EndDraw.
        /// </summary>
        private readonly UpdateFrequency _fps = new UpdateFrequency(0.5f);
        /// <summary>
        /// Incremented once per 60 Hz tick inside the Update loop.
        /// </summary>
        private readonly UpdateFrequency _ups = new UpdateFrequency(0.5f);
        private readonly UpdateTimer _updateTimer = new UpdateTimer(60.0);
        /// <summary>
        /// Passed to base.Update on every tick. Its elapsed time stays fixed at 1/60 s, which is
        /// 166666 ticks after the float result is truncated, and its total time grows by that
        /// amount per tick.
        /// </summary>
        private readonly GameTime _updateGameTime = new GameTime(TimeSpan.Zero, TimeSpan.FromTicks((long)(TimeSpan.TicksPerSecond / 60.0f)));

        /// <summary>
        /// Total time at the previous Draw, used to work out the time elapsed between draws.
        /// </summary>
        private long _lastTotalTicksForDraw;
        /// <summary>
        /// Only counted while the frame rate is limited. F4 resets it, and it is shown at the
        /// Detailed debug level.
        /// </summary>
        private int _droppedFrames;
        /// <summary>
        /// Number of ticks run since the last frame that was allowed to draw.
        /// </summary>
        private int _frameSkipCount;

        /// <summary>
        /// Starts false, so the first tick while the window is active logs the change and unmutes
        /// audio.
        /// </summary>
        private bool _wasActive;

        public Game1(GraphicsProfile graphicsProfile)
        {
            _graphicsProfile = graphicsProfile;
            Logger.Instance.Info("Initialising game using '" + _graphicsProfile + "' graphics profile");

            Window.Title = "Final Days";
            // Adds the build name and exhibit-mode marker to the title only when they apply.
            if (!string.IsNullOrEmpty(BuildHelper.BuildName))
            {
                Window.Title += ' ' + BuildHelper.BuildName;
            }
            if (GlobalOptions.IsExhibitMode)
            {
                Window.Title += " (Exhibit Mode)";
            }

            _versionString = "Final Days " + BuildHelper.GetDisplayVersion();
            IsMouseVisible = true;

            Logger.Instance.Debug("Initialising GraphicsDeviceManager");
            _graphics = new GraphicsDeviceManager(this);
            _graphics.PreparingDeviceSettings += PreparingDeviceSettings;
            // No depth buffer is requested; all rendering here is 2D sprite batching.
            _graphics.PreferredDepthStencilFormat = DepthFormat.None;

            _windowManager = new WindowManager(this, _graphics);
            // A zero or negative size means no saved resolution. LoadContent treats that as a
            // first launch and switches to fullscreen. Saved fullscreen sizes are also left to
            // LoadContent, which works them out from the desktop mode.
            if (GameOptions.ScreenWidth <= 0 || GameOptions.ScreenHeight <= 0)
            {
                Logger.Instance.Debug("No resolution specified (i.e. first launch)");
            }
            else if (!GameOptions.IsFullScreen)
            {
                Logger.Instance.Debug("Setting window resolution: " + GameOptions.ScreenWidth + 'x' + GameOptions.ScreenHeight);

                // If either dimension is below its minimum, both are reset to the minimum pair, so
                // the saved aspect ratio is not kept.
                if (GameOptions.ScreenWidth < GameOptions.MinScreenWidth || GameOptions.ScreenHeight < GameOptions.MinScreenHeight)
                {
                    GameOptions.ScreenWidth = GameOptions.MinScreenWidth;
                    GameOptions.ScreenHeight = GameOptions.MinScreenHeight;
                    Logger.Instance.Debug("Resolution too low! Forcing to " + GameOptions.ScreenWidth + 'x' + GameOptions.ScreenHeight);
                }

                _graphics.PreferredBackBufferWidth = GameOptions.ScreenWidth;
                _graphics.PreferredBackBufferHeight = GameOptions.ScreenHeight;
            }

            // Always starts windowed. HardwareModeSwitch false makes any later fullscreen
            // borderless at desktop resolution rather than a display-mode change.
            _graphics.IsFullScreen = false;
            _graphics.HardwareModeSwitch = false;

            // We have our own timing system to smooth out beat aliasing issues
            IsFixedTimeStep = false;

            _graphics.SynchronizeWithVerticalRetrace = GameOptions.VerticalSync;

            Logger.Instance.Debug("Available displays:");
            foreach (GraphicsAdapter defaultAdapter in GraphicsAdapter.Adapters)
            {
                Logger.Instance.Debug(defaultAdapter.Description + (defaultAdapter == GraphicsAdapter.DefaultAdapter ? " (DEFAULT)" : ""));
                Logger.Instance.Debug("  CurrentDisplayMode: " + defaultAdapter.CurrentDisplayMode.Width + 'x' + defaultAdapter.CurrentDisplayMode.Height + ' ' + defaultAdapter.CurrentDisplayMode.Format);
            }

            Content.RootDirectory = "Content";

            Logger.Instance.Debug("Initialising InputHandler");
            // Added before the screen manager, so with equal update order input state is refreshed
            // before screens read it.
            Components.Add(new InputHandler(this, _windowManager));

            Logger.Instance.Debug("Initialising ScreenManager");
            _screenManager = new ScreenManager(this, _graphics, _windowManager);
            Components.Add(_screenManager);
        }

        private void PreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e)
        {
            // PlatformContents lets the platform decide what happens to render target contents
            // when a target is switched.
            e.GraphicsDeviceInformation.PresentationParameters.RenderTargetUsage = RenderTargetUsage.PlatformContents;
            e.GraphicsDeviceInformation.GraphicsProfile = _graphicsProfile;
        }

        protected override void Initialize()
        {
            base.Initialize();

            Logger.Instance.Debug("Graphics device adapter: " + GraphicsDevice.Adapter.Description);

            // base.Initialize calls LoadContent, so the timer is initialised only after content
            // loading has finished.
            _updateTimer.Initialise();
        }

        protected override void LoadContent()
        {
            // Checked again here because EnableFullscreen uses it to choose a scale of 1 instead
            // of fitting a saved size.
            bool hasNoResolutionSet = GameOptions.ScreenWidth <= 0 || GameOptions.ScreenHeight <= 0;
            if (hasNoResolutionSet)
            {
                // Default to fullscreen if there was no existing resolution
                GameOptions.IsFullScreen = true;
            }
            if (GameOptions.IsFullScreen)
            {
                EnableFullscreen(hasNoResolutionSet);
            }
            else
            {
                // Windowed mode has no scaling; logical size and back buffer size are the same.
                GameOptions.RawScreenScale = 1.0f;
            }

            // Called after any fullscreen change so the window manager sees the final mode.
            _windowManager.Refresh();

            // Create a new SpriteBatch, which can be used to draw textures.
            _spriteBatch = new SpriteBatch(GraphicsDevice);

            // Must come before measuring the version string, which uses the debug font loaded
            // here.
            ContentProvider.LoadCriticalContent(Content, GraphicsDevice);

            _versionStringSize = ContentProvider.DebugFont.MeasureString(_versionString);

            // Unsubscribed in OnExiting.
            SteamApiHelper.ServerJoinRequested += OnServerJoinRequested;

            Logger.Instance.Debug("Creating logo screen");
            _screenManager.AddScreen(new LogoScreen(), null);
        }

        /// <summary>
        /// Switches to borderless fullscreen on the chosen adapter. The back buffer is always the
        /// desktop size, and the logical screen size is that size divided by RawScreenScale.
        /// </summary>
        private void EnableFullscreen(bool hasNoResolutionSet)
        {
            Logger.Instance.Debug("Desired fullscreen display: " + GameOptions.DisplayName);
            var fsAdapter = GraphicsAdapter.DefaultAdapter;
            // Matches the saved display name against adapter descriptions, trimmed and ignoring
            // case. If none match, the default adapter is kept.
            foreach (GraphicsAdapter adapter in GraphicsAdapter.Adapters)
            {
                if (!string.Equals(adapter.Description.Trim(), GameOptions.DisplayName.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                fsAdapter = adapter;
                break;
            }

            // Writes back the description of the adapter actually used, replacing an unmatched or
            // stale name.
            GameOptions.DisplayName = fsAdapter.Description;
            Logger.Instance.Debug("Selected fullscreen display: " + GameOptions.DisplayName);

            var desktopResolution = fsAdapter.CurrentDisplayMode;
            Logger.Instance.Debug("Display resolution: " + desktopResolution.Width + 'x' + desktopResolution.Height);

            if (hasNoResolutionSet)
            {
                GameOptions.RawScreenScale = 1.0f;
            }
            else if (GameOptions.RawScreenScale < 1.0f)
            {
                Logger.Instance.Debug("Invalid screen scale, finding closing resolution to " + GameOptions.ScreenWidth + 'x' + GameOptions.ScreenHeight);

                var options = ResolutionHelper.GetSoftFullScreenResolutions(desktopResolution);
                int desiredPixelCount = GameOptions.ScreenWidth * GameOptions.ScreenHeight;
                var bestMatch = new ResolutionOption(desktopResolution);
                int closest = Int32.MaxValue;
                foreach (var option in options)
                {
                    int difference = Math.Abs(option.Width * option.Height - desiredPixelCount);
                    if (difference >= closest)
                    {
                        continue;
                    }

                    bestMatch = option;
                    closest = difference;
                }
                GameOptions.RawScreenScale = bestMatch.Scale;
            }

            // Logical size comes from the desktop mode and the scale. For example, 1920x1080 at
            // scale 1.5 gives 1280x720. Convert.ToInt32 rounds to the nearest integer.
            GameOptions.ScreenWidth = Convert.ToInt32(desktopResolution.Width / GameOptions.RawScreenScale);
            GameOptions.ScreenHeight = Convert.ToInt32(desktopResolution.Height / GameOptions.RawScreenScale);

            Logger.Instance.Debug("Fullscreen resolution: " + GameOptions.ScreenWidth + 'x' + GameOptions.ScreenHeight + " (x" + GameOptions.RawScreenScale.ToString("0.00") + ")");
            // If the scaled size is below the minimum, the option with the smallest pixel count is
            // used instead, falling back to the desktop resolution.
            if (GameOptions.ScreenWidth < GameOptions.MinScreenWidth || GameOptions.ScreenHeight < GameOptions.MinScreenHeight)
            {
                var bestMatch = ResolutionHelper.GetSoftFullScreenResolutions(desktopResolution).OrderBy(r => r.Width * r.Height).FirstOrDefault() ?? new ResolutionOption(desktopResolution);
                Logger.Instance.Debug("Fullscreen resolution too low! Using lowest allowed: " + bestMatch.Width + 'x' + bestMatch.Height + " (x" + bestMatch.Scale.ToString("0.00") + ")");
                GameOptions.RawScreenScale = bestMatch.Scale;
                GameOptions.ScreenWidth = bestMatch.Width;
                GameOptions.ScreenHeight = bestMatch.Height;
            }

            _graphics.PreferredBackBufferWidth = desktopResolution.Width;
            _graphics.PreferredBackBufferHeight = desktopResolution.Height;

            Logger.Instance.Debug("Enabling fullscreen mode");
            _graphics.IsFullScreen = true;
            // Applies the back buffer size and fullscreen flag immediately, before the window
            // manager is refreshed in LoadContent.
            _graphics.ApplyChanges();
        }

        protected override void Update(GameTime gameTime)
        {
            _gameSpeed.Increment();

            _updateTimer.Refresh();
            // No tick is due yet. When limiting, this frame's draw is suppressed and the thread
            // sleeps until the next tick. Without limiting, Draw still runs, so frames can
            // outnumber ticks.
            if (!_updateTimer.IsUpdateDue)
            {
                if (GameOptions.LimitFrameRate)
                {
                    // Ensure we don't draw a second time this tick
                    SuppressDraw();
                    TimerHelper.WaitForExactly(_updateTimer.MillisecondsUntilNextUpdate);
                }
                return;
            }

            if (IsActive != _wasActive)
            {
                Logger.Instance.Debug($"Game.IsActive = {IsActive}");
                _wasActive = IsActive;
                // Audio is muted whenever the window loses focus and unmuted when it regains it.
                GameOptions.IsMuted = !IsActive;
            }

            // Runs once per rendered loop pass, not once per tick.
            InternalUpdate();

            // Runs several ticks in a row when the loop has fallen behind, catching up on game
            // time before the next draw.
            while (_updateTimer.IsUpdateDue)
            {
                var benchmark = ClientBenchmarks.Update;
                benchmark?.Start();

                _ups.Increment();
                _frameSkipCount++;
                _updateTimer.DeductUpdate();

                _updateGameTime.TotalGameTime = new TimeSpan(_updateGameTime.TotalGameTime.Ticks + (long)(TimeSpan.TicksPerSecond / 60.0f));

                SteamApiHelper.Update();
                base.Update(_updateGameTime);
                HandleInput();

                // Refreshed after each tick so the time the tick took counts toward whether
                // another one is due.
                _updateTimer.Refresh();

                benchmark?.FinishIfMeasured();
            }

            if (!GameOptions.LimitFrameRate)
            {
                _frameSkipCount = 0;
                return;
            }

            // At half rate a frame is drawn only after two ticks. With count 1, the draw is
            // suppressed. With count 2, it draws and the count resets to 0. With count 5, 5/2-1 =
            // 1 frame is counted as dropped and 1 tick carries over.
            if (GameOptions.VideoOptions.IsHalfFrameRate)
            {
                if (_frameSkipCount < 2)
                {
                    SuppressDraw();
                }
                else
                {
                    if (_frameSkipCount >= 4)
                    {
                        _droppedFrames += (_frameSkipCount / 2) - 1;
                    }
                    _frameSkipCount %= 2;
                }
            }
            else
            {
                // At full rate each tick should get one frame. A count of 3 means 2 frames were
                // dropped.
                if (_frameSkipCount >= 2)
                {
                    _droppedFrames += (_frameSkipCount - 1);
                }
                _frameSkipCount = 0;
            }
        }

        /// <summary>
        /// Per-frame housekeeping: updates dynamic fonts and returns finished sound instances to
        /// the pool.
        /// </summary>
        private static void InternalUpdate()
        {
            foreach (var font in ContentProvider.DynamicFonts)
            {
                font.Update();
            }

            SoundPool.RecycleInstances();
        }

        /// <summary>
        /// Called once per tick after base.Update, so key presses are read from the input state of
        /// that same tick.
        /// </summary>
        private void HandleInput()
        {
            if (InputHandler.WasKeyPressed(Keys.F3))
            {
                GameOptions.DebugDisplay = EnumExtensions.SelectNext(GameOptions.DebugDisplay);
            }
            if (InputHandler.WasKeyPressed(Keys.F4))
            {
                _droppedFrames = 0;
            }
            if (GlobalOptions.IsDevMode)
            {
                if (InputHandler.WasKeyPressed(Keys.F6))
                {
                    GlobalOptions.IsSpecialDebugEnabled = !GlobalOptions.IsSpecialDebugEnabled;
                    Logger.Instance.Debug("Special debug " + (GlobalOptions.IsSpecialDebugEnabled ? "enabled" : "disabled"));
                }
            }
            if (InputHandler.WasKeyPressed(Keys.F10))
            {
                GameOptions.DebugUnlockFrameRate = !GameOptions.DebugUnlockFrameRate;
                // Unlocking the frame rate turns the debug display on at Minimal if it was off, so
                // the FPS counter is visible.
                if (GameOptions.DebugUnlockFrameRate && GameOptions.DebugDisplay == DebugDisplayType.None)
                {
                    GameOptions.DebugDisplay = DebugDisplayType.Minimal;
                }
            }
            if (InputHandler.WasKeyPressed(Keys.PrintScreen))
            {
                TakeScreenshot();
            }
        }

        private void TakeScreenshot()
        {
            string screenshotFolder = Path.Combine(GlobalOptions.UserFolder, "Screenshots");
            // The folder is created on first use. The file name is a timestamp down to
            // milliseconds, so several shots in one second do not collide.
            if (!Directory.Exists(screenshotFolder))
            {
                Directory.CreateDirectory(screenshotFolder);
            }

            string path = Path.Combine(screenshotFolder, DateTime.Now.ToString("yyyy-MM-dd_HHmmssfff") + ".png");
            ScreenCapture.SaveScreenshot(this, path);

            // Plays a sound as feedback that the screenshot was taken.
            SoundPlayer.Instance.Play(ContentProvider.GunCockSound, 1f, 0f, 0f);
        }

        protected override void Draw(GameTime gameTime)
        {
            var drawBenchmark = ClientBenchmarks.Draw;
            drawBenchmark?.Start();

            // Update passes its own GameTime to components, so Draw works out its elapsed time
            // from the previous draw. On the first draw the elapsed time is the whole total,
            // because the stored value starts at 0.
            gameTime.ElapsedGameTime = TimeSpan.FromTicks(gameTime.TotalGameTime.Ticks - _lastTotalTicksForDraw);
            _lastTotalTicksForDraw = gameTime.TotalGameTime.Ticks;

            // Screens draw first, so the overlay below appears on top of them.
            base.Draw(gameTime);

            _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null);

            if (!GlobalOptions.IsExhibitMode)
            {
                var mainViewport = _graphics.GraphicsDevice.Viewport;
                // Centred horizontally with the x position truncated to a whole pixel. Its bottom
                // edge sits one pixel above the viewport bottom, at half opacity.
                _spriteBatch.DrawString(ContentProvider.DebugFont, _versionString, new Vector2((int)((mainViewport.Width - _versionStringSize.X) / 2.0f), mainViewport.Height - 1 - _versionStringSize.Y), WorldRenderer.DebugTextColor * 0.5f);
            }

            if (GameOptions.DebugDisplay != DebugDisplayType.None)
            {
                _stringBuilder.Clear();
                _stringBuilder.Append("FPS: ", _fps.UpdatesPerSecond.ToString("0.0"));
                if (GameOptions.DebugDisplay >= DebugDisplayType.Detailed)
                {
                    // Frame time comes from the FPS figure: at 60 FPS it shows 16.67 ms/F.
                    _stringBuilder.Append(" (", (1000.0 / _fps.UpdatesPerSecond).ToString("0.00"), "ms/F)");
                    _stringBuilder.Append(", UPS: ", _ups.UpdatesPerSecond.ToString("0.0"));
                    if (GameOptions.LimitFrameRate)
                    {
                        // Only shown when limiting, because dropped frames are only counted then.
                        _stringBuilder.Append(", Dropped frames: ", _droppedFrames.ToString());
                    }
                }
                if (GameOptions.DebugDisplay >= DebugDisplayType.Full)
                {
                    _stringBuilder.Append(", Tick: ", _gameSpeed.UpdatesPerSecond.CompactMetricFormat("Hz"));
                    _stringBuilder.Append(", Timer res: ", TimerHelper.GetCurrentResolution().ToString(), "ms");
                    _stringBuilder.Append(", Gamma: ", GameOptions.Gamma.ToString("0.000"));
                }

                _spriteBatch.DrawString(ContentProvider.DebugFont, _stringBuilder, new Vector2(4.0f, 1.0f), WorldRenderer.DebugTextColor);
            }

            _spriteBatch.End();
        }

        protected override void EndDraw()
        {
            var drawPresentBenchmark = ClientBenchmarks.DrawPresent;
            drawPresentBenchmark?.Start();

            // Without vsync, the present waits until about 1 ms before the next tick is due. For
            // example, with 5.3 ms left it sleeps 4.3 ms, so presents line up with the tick
            // cadence.
            if (!GameOptions.VerticalSync && GameOptions.LimitFrameRate)
            {
                _updateTimer.Refresh();
                double waitFor = _updateTimer.MillisecondsUntilNextUpdate - 1.0;
                if (waitFor > 0.0)
                {
                    TimerHelper.WaitForExactly(waitFor);
                }
            }

            _fps.Increment();
            base.EndDraw();

            drawPresentBenchmark?.Finish();
            // FrameDuration is finished and restarted at each present, so it measures
            // present-to-present time. The Draw benchmark started in Draw ends here and includes
            // this wait and the present.
            ClientBenchmarks.FrameDuration?.FinishIfMeasured();
            ClientBenchmarks.FrameDuration?.Start();
            ClientBenchmarks.Draw?.Finish();
        }

        private void OnServerJoinRequested(object sender, string connectString)
        {
            Logger.Instance.Debug($"Game.{nameof(OnServerJoinRequested)}: {connectString}");
            string trimmedConnectString = connectString.Trim();
            // Strips a leading "+connect " (9 characters, any case), so "+CONNECT host" becomes
            // "host".
            if (trimmedConnectString.StartsWith("+connect ", StringComparison.OrdinalIgnoreCase))
            {
                trimmedConnectString = trimmedConnectString.Substring(9).Trim();
            }

            if (string.IsNullOrEmpty(trimmedConnectString))
            {
                Logger.Instance.Warn("Request to join didn't specify an address!");
                return;
            }

            var options = GameStartOptions.CreateJoinOptions(trimmedConnectString);

            // If a gameplay screen is already open, it switches server rather than opening a
            // second one; otherwise a loading screen opens a new gameplay screen.
            var existingGameplayScreen = _screenManager.GetScreens().OfType<GameplayScreen>().FirstOrDefault();
            if (existingGameplayScreen != null)
            {
                existingGameplayScreen.ChangeServer(options);
            }
            else
            {
                LoadingScreen.Load(_screenManager, false, null, new GameplayScreen(options));
            }
        }

        protected override void OnExiting(object sender, ExitingEventArgs args)
        {
            // Audio is disposed before the screens are removed. The join handler is then detached
            // so no request arrives during shutdown.
            SongManager.Instance.Dispose();
            SoundPool.Dispose();
            _screenManager.RemoveAllScreens();

            SteamApiHelper.ServerJoinRequested -= OnServerJoinRequested;

            base.OnExiting(sender, args);
        }
    }
}
