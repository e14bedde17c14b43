/*
 * Shows a splash screen with a background, a centred logo, a caption line and a fading loading
 * notice. The first completed Render stamps the display time, and Update, HandleInput and the fade
 * all wait on that stamp. The update after the first frame loads the shared game content through
 * ContentProvider once. From then on, input decides when the screen closes: a command-line start
 * goes straight to hosting or joining, and otherwise any press or five seconds opens the main menu
 * through a loading screen, with an optional message box shown first.
 */
using System;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Graphics;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// Our logo screen is super simple - just get it displayed above the main menu.
    /// </summary>
    class LogoScreen : ScaledGameScreen
    {
        #region Fields

        private ContentManager _content;
        private Texture2D _background;
        private Texture2D _logo;
        /// <summary>
        /// Stays null until the end of the first Render call, so a frame is on screen before
        /// content loading, input handling, the timeout or the fade begin.
        /// </summary>
        private DateTime? _firstDisplayedTime;
        /// <summary>
        /// Guards the shared content load in Update so it runs once, on the first update after the
        /// logo has been drawn.
        /// </summary>
        private bool _hasLoadedContent;
        /// <summary>
        /// Set as soon as a close starts, so later HandleInput calls do nothing while a message box
        /// is open or the transition runs.
        /// </summary>
        private bool _isClosing;

        private const string UrlText = "sample-studio.example";

        #endregion

        #region Initialisation

        /// <summary>
        /// Constructor.
        /// </summary>
        public LogoScreen()
        {
            TransitionOffTime = TimeSpan.FromSeconds(0.5);
            DoesRequireClear = false;
        }

        /// <summary>
        /// Load graphics content.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();

            // The manager is created only on the first call, so a later LoadContent reuses it
            // instead of building a second one.
            if (_content == null)
                _content = new ContentManager(ScreenManager.Game.Services, "Content");

            _background = _content.LoadRaw<Texture2D>(@"Graphics\logo-bgnd");
            _logo = _content.LoadRaw<Texture2D>(@"Graphics\plus7logo");
        }

        /// <summary>
        /// Unload graphics content.
        /// </summary>
        public override void UnloadContent()
        {
            // Releases the two textures loaded through this screen's own manager before the base
            // class does its own unloading.
            _content.Unload();
            base.UnloadContent();
        }

        #endregion

        #region Update and Draw

        /// <summary>
        /// Updates the menu.
        /// </summary>
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // NOTE: This logo screen isn't exactly a display screen... it's more like an initialise screen,
            //       but we use it to display the logo. It allows us to load the content shortly after
            //       starting (once the logo has been displayed).
            if (_firstDisplayedTime.HasValue && !_hasLoadedContent)
            {
                // The update happens after Render has set the stamp, so the logo is already
                // visible while this possibly slow load blocks.
                ContentProvider.LoadContent(ScreenManager.Game.Content, ScreenManager.GraphicsDevice);
                _hasLoadedContent = true;
            }
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        #region Handle Input

        /// <summary>
        /// Handles input.
        /// </summary>
        public override void HandleInput(MenuInputState input)
        {
            // Input before the first frame, or after a close has begun, is ignored so that Close
            // runs at most once.
            if (!_firstDisplayedTime.HasValue || _isClosing)
                return;

            // This is quick and (a bit) nasty, but we're just going to fake it so that we load some
            // specific screens (when started via the command line)...
            if (CommandLineOptions.WasStartedViaCommandLine)
            {
                // A command-line start skips both the keypress and the timeout and acts on the
                // first input pass after display.
                Close(StartGameViaCommandLine);
                return;
            }

            // Either condition leads to the same menu, so the screen closes after five seconds
            // even if nobody presses anything.
            if (ActionInputHandler.WasAnythingJustPressed() || HasTimedOut())
                Close(DisplayMainMenu);
        }

        /// <summary>Closes us and performs the given closing action.</summary>
        /// <param name="closeAction">Close action to perform.</param>
        private void Close(Action closeAction)
        {
            // Set before the message box check so that input arriving while the box is open cannot
            // start a second close.
            _isClosing = true;

            // All the boring stuff first!
            if (GlobalOptions.IsNonGenuine)
            {
                // The message box is shown before the requested action, and the action is put off
                // until the box closes.
                var nonGenuineMessageBox = MessageBoxScreen.CreateOk(
                    "This copy of Final Days appears to be non-genuine!\n" +
                    "\n" +
                    "The game should still work. I have not deliberately crippled it in any way. But some Steam " +
                    "features may not work properly (e.g. leaderboards).\n" +
                    "\n" +
                    "If you enjoy playing Final Days, then I only ask to please consider buying it if you can afford to.\n" +
                    "\n" +
                    "If you believe that you have received this message in error, then please contact: " +
                    "support@sample-studio.example\n" +
                    "\n" +
                    "Cheers,\n" +
                    "- Alex (Sample Studio)");
                // Runs the requested action only once the box has closed, so the next screen is
                // not loaded underneath it.
                nonGenuineMessageBox.Closed +=
                    (sender, args) => { closeAction(); };
                ScreenManager.AddScreen(nonGenuineMessageBox, ControllingPlayer);
                return;
            }

            closeAction();
        }

        /// <summary>
        /// Displays the main menu.
        /// </summary>
        private void DisplayMainMenu()
        {
            // Loads the background and main menu together through a loading screen, with no
            // controlling player given.
            LoadingScreen.Load(ScreenManager, false, null, new BackgroundScreen(), new MainMenuScreen());
        }

        private void StartGameViaCommandLine()
        {
            // An empty or missing command-line name leaves the stored player name unchanged.
            if (!string.IsNullOrEmpty(CommandLineOptions.PlayerName))
                GameOptions.PlayerName = CommandLineOptions.PlayerName;

            if (CommandLineOptions.IsHosting)
            {
                // Hosting adds the background and host screens directly, without a loading screen,
                // under this screen's controlling player.
                ScreenManager.AddScreen(new BackgroundScreen(), ControllingPlayer);
                ScreenManager.AddScreen(new HostGameScreen(true, false), ControllingPlayer);
            }
            else
            {
                // Any non-hosting start is treated as a join using the command-line address.
                StartGame(GameStartOptions.CreateJoinOptions(CommandLineOptions.JoinAddress));
            }
        }

        /// <summary>
        /// Starts the game.
        /// </summary>
        private void StartGame(GameStartOptions gameStartOptions, PlayerIndex? controllingPlayer = null)
        {
            // The only caller passes no player, so the gameplay screen is loaded with a null
            // controlling player.
            LoadingScreen.Load(ScreenManager, false, controllingPlayer, new GameplayScreen(gameStartOptions));
        }

        private bool HasTimedOut()
        {
            // A strict comparison with the first-display stamp, so a press-free screen closes on
            // the first input pass after five whole seconds.
            return _firstDisplayedTime.HasValue &&
                   (DateTime.UtcNow - _firstDisplayedTime.Value).TotalSeconds > 5;
        }

        #endregion

        /// <summary>
        /// Draw.
        /// </summary>
        protected override void Render(GameTime gameTime)
        {
            var spriteBatch = ScreenManager.SpriteBatch;
            var viewport = ScreenManager.GraphicsDevice.Viewport;

            spriteBatch.Begin();

            // Draw background
            spriteBatch.Draw(_background, new Rectangle(0, 0, viewport.Width, viewport.Height), Color.White);

            // Draw logo
            spriteBatch.Draw(_logo, new Vector2(viewport.Width / 2f, viewport.Height / 2f),
                             null, Color.White, 0f, new Vector2(_logo.Width / 2f, _logo.Height / 2f), 1f, SpriteEffects.None, 0f);

            // Draw the little bit of extra text underneath the logo
            var measure = ContentProvider.MediumFont.MeasureString(UrlText);
            // The origin is half the text width, so the caption is centred horizontally, and its
            // top sits at height minus 20 minus text height, leaving the bottom 20 pixels clear;
            // with a 720-pixel view and 24-pixel text the top is at 676.
            spriteBatch.DrawStringWithBlackOutlineAndShadow(
                ContentProvider.MediumFont, UrlText, new Vector2(viewport.Width / 2f, viewport.Height - 20 - measure.Y),
                Color.LightGray, 0f, new Vector2(measure.X / 2f, 0));

            // Also draw a little loading thing in the corner until we're actually loaded/displaying
            var alpha = _firstDisplayedTime.HasValue ? 1f - (float)(DateTime.UtcNow - _firstDisplayedTime.Value).TotalSeconds : 1f;
            if (alpha > 0f)
            {
                // Using the measured size as the origin pins the text's bottom-right corner 15
                // pixels in from the bottom-right of the viewport.
                spriteBatch.DrawStringWithBlackOutlineAndShadow(
                    ContentProvider.MediumFont, "LOADING, PLEASE WAIT...", new Vector2(viewport.Width - 15, viewport.Height - 15),
                    Color.Yellow * alpha, 0f, ContentProvider.MediumFont.MeasureString("LOADING, PLEASE WAIT..."));
            }

            spriteBatch.End();

            // The fade amount is one minus TransitionAlpha, so the image darkens as the
            // transition-off takes TransitionAlpha down.
            ScreenManager.FadeBackBufferToBlack(1f - TransitionAlpha);

            // The stamp is taken only after the first frame has been submitted, which is what lets
            // the rest of the screen know the logo has been seen.
            if (!_firstDisplayedTime.HasValue)
            {
                _firstDisplayedTime = DateTime.UtcNow;
                Logger.Instance.Debug("Logo screen displayed");
            }
        }

        #endregion

        #region Performance Benchmark Testing

        /// <summary>
        /// Times four kinds of sprite drawing and then exits the game, logging each timing as a
        /// debug message.
        /// </summary>
        private void Benchmark()
        {
            var sw = new System.Diagnostics.Stopwatch();
            var spriteBatch = ScreenManager.SpriteBatch;
            var sprite = ContentProvider.SpriteSheet["BigZombie/idle#0"];
            var rotatedSprite = ContentProvider.SpriteSheet["BigStalker/walk_a2#0"];
            var layeredSprite = ContentProvider.SpriteSheet.GetLayersFor("BigZombie/idle");
            var colors = NpcDetails.Get(NpcType.Zombie).GetTorsoColorsInstance();
            // Layered passes run one fifth as many draws, 800,000 against 4,000,000, because each
            // layered draw does more work.
            int count = 4000000; // 4m
            int layeredCount = count / 5;
            int rotationTolerationCount = 3;

            // Do the warmup prior to anything that looks at vertex/index buffer performance (e.g. Normal, Rotated) at all.
            // The first run is always a slower and inaccurate time, so it is left out of the measurements.
            spriteBatch.Begin();
            // The warm-up loop runs whichever is larger, the plain count or the layered count
            // times the number of torso colours.
            for (var i = 0; i < Math.Max(count, layeredCount * colors.Length); i++)
                SpriteRender.Draw(spriteBatch, sprite);
            spriteBatch.End();

            // Three rounds are timed so the runs can be compared with one another in the log.
            for (int x = 0; x < rotationTolerationCount; x++)
            {
                // Each measurement starts after a forced collection so that garbage from the
                // previous pass is not collected inside the timed loop.
                CleanUpGarbage();
                spriteBatch.Begin();
                // Only the draw loop is timed; Begin and End are outside the stopwatch.
                sw.Restart();
                for (var i = 0; i < count; i++)
                    SpriteRender.Draw(spriteBatch, sprite);
                sw.Stop();
                spriteBatch.End();
                Logger.Instance.Debug(
                    $"#{x}: Normal = " + sw.Elapsed.TotalMilliseconds.ToString("0.000") + "ms");

                CleanUpGarbage();
                spriteBatch.Begin();
                sw.Restart();
                for (var i = 0; i < count; i++)
                    SpriteRender.Draw(spriteBatch, rotatedSprite, rotation: -MathHelper.PiOver2);
                sw.Stop();
                spriteBatch.End();
                Logger.Instance.Debug(
                    $"#{x}: Rotated = " + sw.Elapsed.TotalMilliseconds.ToString("0.000") + "ms");

                CleanUpGarbage();
                spriteBatch.Begin();
                sw.Restart();
                for (var i = 0; i < layeredCount; i++)
                    SpriteRender.Draw(spriteBatch, layeredSprite, torsoColors: colors);
                sw.Stop();
                spriteBatch.End();
                Logger.Instance.Debug(
                    $"#{x}: Layered = " + sw.Elapsed.TotalMilliseconds.ToString("0.000") + "ms");

                CleanUpGarbage();
                spriteBatch.Begin();
                sw.Restart();
                for (var i = 0; i < layeredCount; i++)
                    SpriteRender.Draw(spriteBatch, layeredSprite, rotation: -MathHelper.PiOver2, torsoColors: colors);
                sw.Stop();
                spriteBatch.End();
                Logger.Instance.Debug(
                    $"#{x}: LayeredRotated = " + sw.Elapsed.TotalMilliseconds.ToString("0.000") + "ms");
                
            }

            // Closes the game once all rounds have been logged.
            ScreenManager.Game.Exit();
        }

        private static void CleanUpGarbage()
        {
            // Collecting and then waiting for finalizers clears both unreachable objects and
            // pending finalizer work before the next timed section.
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        #endregion
    }
}
