/*
 * Builds the game's first menu: a fixed list of entries wired to handlers that open other screens,
 * load gameplay or exit the game, plus a link entry pinned near the bottom of the viewport. Update
 * starts a title intro on the first visible frame by recording a timestamp and playing a sound.
 * Render then draws the title zooming and fading in for 0.75 s, followed by 0.75 s of shaking that
 * also moves the menu entries. After the intro, the title is composited in an offscreen render
 * target, so blood effects spawned by Update appear only where the title is opaque. Clicking the
 * title replays the intro.
 */
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.ProgressRepository;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Models.Screens
{
	/// <summary>
	/// The main menu screen is the first thing displayed when the game starts up.
	/// </summary>
	class MainMenuScreen : MenuScreen
	{
		/// <summary>
		/// Created once in LoadContent and unloaded in UnloadContent, so every texture loaded
		/// through it lives exactly as long as this screen's content.
		/// </summary>
		ContentManager _content;

		Texture2D _title;
		Texture2D _titleShadow;
		Texture2D _titleWithOutline;
		/// <summary>
		/// Screen-space bounds of the title, recomputed in every DrawNormalTitle call; HandleInput
		/// hit-tests clicks against it, so it stays empty until the title has been drawn once after
		/// the intro.
		/// </summary>
		Rectangle _titleRect;
		/// <summary>
		/// Update removes inactive effects and adds at most one new effect per update while fewer
		/// than five remain.
		/// </summary>
		readonly List<TitleBloodEffect> _bloodEffects = new List<TitleBloodEffect>();
		/// <summary>
		/// Makes the unlock notification check in Update run once per screen instance.
		/// </summary>
		bool _hasCheckedUnlocks;
		string _buildName;
		Vector2 _buildNameOrigin;
		IconMenuEntry _discordMenuEntry;

		RenderTarget2D _renderTarget;
		BlendState _effectBlendState;

		/// <summary>
		/// Both the zoom phase and the shake phase measure their elapsed time from this one
		/// timestamp.
		/// </summary>
		long _titleTransitionStart;
		/// <summary>
		/// False until the first visible update and again after a title click; the zoom and shake
		/// phases end inside the draw methods, not in Update.
		/// </summary>
		bool _hasTransitionStarted;
		bool _isTransitioning;
		bool _isShaking;
	    /// <summary>
	    /// Vertical pixels added to the entries' start position to leave room for the title.
	    /// </summary>
	    public const float MenuOffset = 39f;
		const float TransitionDuration = 0.75f;
		const float ShakeDuration = 0.75f;

		/// <summary>
		/// Constructor.
		/// </summary>
		public MainMenuScreen()
			: base("")
		{
			// Create our menu entries.
			MenuEntry multiplayerMenuEntry = new MenuEntry("Multiplayer") {Scale = 1.375f };
			MenuEntry playOfflineMenuEntry = new MenuEntry("Play Offline");
			MenuEntry trainingMenuEntry = new MenuEntry("Basic Training");
			MenuEntry optionsMenuEntry = new MenuEntry("Options");
			MenuEntry infoMenuEntry = new MenuEntry("Info / Contact");
			MenuEntry exitMenuEntry = new MenuEntry("Exit Game") { HasSelectSound = false};

			// Hook up menu event handlers.
			multiplayerMenuEntry.Selected += MultiplayerMenuEntrySelected;
			playOfflineMenuEntry.Selected += PlayOfflineMenuEntrySelected;
			trainingMenuEntry.Selected += TrainingMenuEntrySelected;
			optionsMenuEntry.Selected += OptionsMenuEntrySelected;
			infoMenuEntry.Selected += (sender, args) => ScreenManager.AddScreen(new SupportScreen(), args.PlayerIndex);
			exitMenuEntry.Selected += QuitGameMenuEntrySelected;

            // Move down entries so we leave space for the title.
		    EntriesStartPosition.Y += MenuOffset;

			// Add entries to the menu.
			AddMenuEntry(multiplayerMenuEntry);
			AddMenuEntry(playOfflineMenuEntry);
			AddMenuEntry(trainingMenuEntry);
			AddMenuEntry(new SpacerMenuEntry());

			// Entries added by this helper land between the two spacers.
			SteamFeaturesMenuHelper.AddAchievementsAndLeaderboardsEntries(this);

			AddMenuEntry(new SpacerMenuEntry());
			AddMenuEntry(optionsMenuEntry);
			AddMenuEntry(infoMenuEntry);
			AddMenuEntry(new SpacerMenuEntry());

			if (GlobalOptions.IsNonGenuine)
			{
				var buyFullVersionMenuEntry = new MenuEntry(GlobalOptions.IsNonGenuine ? "Buy Genuine Copy" : "Buy Full Version");
				buyFullVersionMenuEntry.Selected += delegate { Program.OpenStorePage(); };

				AddMenuEntry(buyFullVersionMenuEntry);
			}

			AddMenuEntry(exitMenuEntry);
		}

		/// <summary>
		/// Load graphics content for the menu.
		/// </summary>
		public override void LoadContent()
		{
			// The base screen loads first; everything below relies on ScreenManager and
			// ContentProvider being ready.
			base.LoadContent();

			// Create our own content manager to load text
			if (_content == null)
			{
				// The null check lets a second LoadContent reuse the same manager.
				_content = new ContentManager(ScreenManager.Game.Services, "Content");
			}

			// Load textures.
			_title = _content.LoadRaw<Texture2D>("Graphics\\title");
			_titleShadow = _content.LoadRaw<Texture2D>("Graphics\\title_shadow");
			_titleWithOutline = _content.LoadRaw<Texture2D>("Graphics\\title_with_outline");

			AddLinkMenuEntries();

			// Example: with a build name "Beta" and a formatted version "1.2", the final label is
			// "[  Beta VERSION 1.2  ]".
			_buildName = "VERSION " + BuildHelper.GetVersion().ToMyMajorFormat();
			if (!string.IsNullOrEmpty(BuildHelper.BuildName))
			{
				_buildName = BuildHelper.BuildName + " " + _buildName;
			}
			_buildName = "[  " + _buildName + "  ]";
			// Origin at half the measured width, so the label is centred on whatever x it is drawn
			// at.
			_buildNameOrigin = new Vector2(ContentProvider.MediumTitleFont.MeasureString(_buildName).X / 2f, 0f);

			// Sized to the title texture, so the title drawn at the target's centre fills it one
			// to one.
			_renderTarget = new RenderTarget2D(ScreenManager.GraphicsDevice, _title.Width, _title.Height, false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PlatformContents);

			_effectBlendState = new BlendState();
			
			// Result = source × destination alpha + destination × (1 − source alpha). Effects
			// therefore show only where the title already wrote alpha, and cleared pixels (alpha
			// 0, colour 0) stay transparent.
			_effectBlendState.ColorSourceBlend = Blend.DestinationAlpha;
			_effectBlendState.AlphaSourceBlend = Blend.DestinationAlpha;

			_effectBlendState.ColorDestinationBlend = Blend.InverseSourceAlpha;
			_effectBlendState.AlphaDestinationBlend = Blend.InverseSourceAlpha;
		}

		void AddLinkMenuEntries()
		{
			// Load textures.
			var font = ContentProvider.MediumFont;
			var icon = _content.LoadRaw<Texture2D>("Graphics\\Discord-Logo");

			const float iconSizeFactor = 0.5945946f;

			_discordMenuEntry = new IconMenuEntry(icon, "Join the community on Discord", font, iconSizeFactor) 
			{ 
				IsTextCaseSensitive = true,
				HasFixedPosition = true
			};
			_discordMenuEntry.Selected += delegate { Program.OpenInGameUrl("https://discord.gg/placeholder"); };

			// Positions are set before the entry is added; Render repeats this every frame.
			UpdateMenuLinkEntryPositions();
			AddMenuEntry(_discordMenuEntry);
		}

		void UpdateMenuLinkEntryPositions()
		{
			var vp = ScreenManager.GraphicsDevice.Viewport;
			// Link entries stack upward from 20 px above the viewport bottom.
			var menuPosition = new Vector2(vp.Width/2f, vp.Height - 20);

			UpdateMenuLinkEntryPosition(_discordMenuEntry, ref menuPosition);
			// Example: a 720 px viewport and a 30 px spaced entry height move y from 700 to 670,
			// giving a bottom margin of 50.
			EntriesBottomMargin = vp.Height - menuPosition.Y;
		}

		void UpdateMenuLinkEntryPosition(MenuEntry menuEntry, ref Vector2 menuPosition)
		{
			// Centres the entry on the current y, then moves the cursor up by one spaced line, so
			// later entries stack above earlier ones.
			float height = menuEntry.GetHeight()*LineSpacingFactor;
			menuEntry.Position = menuPosition - new Vector2(0, height/2);
			menuPosition.Y -= height;
		}

		void PlayOfflineMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			// The start wizard runs until GameOptions records that it has completed; after that,
			// offline play opens the host screen directly.
			if (GameOptions.HasRunStartWizard)
			{
				ScreenManager.AddScreen(new HostGameScreen(false, true), e.PlayerIndex);
				return;
			}

			var wizard = new StartGameWizard(this, e.PlayerIndex, false, true);
			wizard.Start();
		}

		void MultiplayerMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			ScreenManager.AddScreen(new MultiplayerMenuScreen(), e.PlayerIndex);
		}

		void TrainingMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			LoadingScreen.Load(ScreenManager, false, e.PlayerIndex, new GameplayScreen(GameStartOptions.CreateTrainingOptions()));
		}

		void OptionsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			ScreenManager.AddScreen(new OptionsMenuScreen(), e.PlayerIndex);
		}

		/// <summary>
		/// Overridden to prevent canceling from the main menu screen. The pause menu, for example,
		/// does allow canceling
		/// </summary>
		/// <param name="playerIndex"></param>
		protected override void OnCancel(PlayerIndex playerIndex)
		{
		}

		/// <summary>
		/// Event handler for when the Quit Game menu entry is selected.
		/// </summary>
		void QuitGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
		{
			ScreenManager.ExitGame();
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

			// While hidden, neither the unlock check nor the intro starts.
			if (ScreenState == ScreenState.Hidden)
				return;

			if (!_hasCheckedUnlocks)
			{
				// The flag is set before the lookup, so an empty list is never queried again for
				// this instance.
				_hasCheckedUnlocks = true;
				List<string> unlockNotifications = UnlockHelper.GetUnlockNotificationsForMenu();
				if (unlockNotifications.Count > 0)
				{
					var unlockScreen
						= MessageBoxScreen.CreateOk("CONGRATULATIONS!\n\nYou've unlocked:" +
													string.Join("", unlockNotifications.Select(item => "\n   - " + item)));
					ScreenManager.AddScreen(unlockScreen, ControllingPlayer);
				}
			}

			if (!_hasTransitionStarted)
			{
				_hasTransitionStarted = true;
				_isTransitioning = true;
				// The intro starts even during TransitionOn, so the title animates while the
				// screen fades in.
				_titleTransitionStart = RoughTimerHelper.GetTimestamp();
				SoundPlayer.Instance.PlayIfNotJustPlayed(ContentProvider.WhooshToHitSound);
			}

			// Blood effects are not spawned until the screen has finished transitioning on.
			if (ScreenState == ScreenState.TransitionOn)
				return;

			if (!_isTransitioning)
			{
				_bloodEffects.RemoveAll(e => !e.IsActive);

				if (_bloodEffects.Count < 5)
				{
					// Positions are in render-target coordinates and kept 50 px inside the title
					// texture's edges.
					var position = new Vector2(
						MyRandom.Instance.NextSingle(50, _title.Width - 50),
						MyRandom.Instance.NextSingle(50, _title.Height - 50)
					);
					_bloodEffects.Add(new TitleBloodEffect(position));
				}
			}
		}

		public override void HandleInput(MenuInputState input)
		{
			base.HandleInput(input);

			var mousePosition = ScreenManager.GetMousePosition();

			// Clicks count only after the zoom phase; clearing _hasTransitionStarted makes the
			// next Update restart the intro from scratch.
			if (_hasTransitionStarted && !_isTransitioning 
				&& InputHandler.WasLeftButtonPressed() && _titleRect.Contains(mousePosition))
			{
				_hasTransitionStarted = false;
				_bloodEffects.Clear();
			}

			if (GlobalOptions.IsDevMode)
			{
				if (InputHandler.IsKeyDown(Keys.LeftControl) && InputHandler.WasKeyPressed(Keys.S))
				{
					ScreenManager.AddScreen(new SoundTestMenuScreen(), ControllingPlayer);
				}

				if (InputHandler.IsKeyDown(Keys.LeftControl) && InputHandler.WasKeyPressed(Keys.G))
				{
					LoadingScreen.Load(ScreenManager, false, null, new SpriteTestScreen());
				}
			}
		}

		protected override void Render(GameTime gameTime)
		{
			// Recomputed each frame so the link stays pinned if the viewport size changes.
			UpdateMenuLinkEntryPositions();
			
			// Two separate checks instead of else: when DrawTransitioningTitle ends the zoom it
			// returns without drawing, and the second check then draws the normal title in the
			// same frame, avoiding a blank frame.
			if (_hasTransitionStarted)
			{
				if (_isTransitioning)
				{
					DrawTransitioningTitle();
				}

				if (!_isTransitioning)
				{
					DrawNormalTitle();
				}
			}

			base.Render(gameTime);
		}

		void DrawTransitioningTitle()
		{
			float timeSinceStart = (float)RoughTimerHelper.GetSecondsElapsedSince(_titleTransitionStart);

			// Update is still called after the transition has finished, but before Draw, so we check for that.
			if (timeSinceStart >= TransitionDuration)
			{
				_isTransitioning = false;
				_isShaking = true;
				return;
			}

			// t runs from 0 to 1 and is eased by MyMath.Sqr, so scale falls from 5 to 1 and alpha
			// rises from 0 to 1; an eased t of 0.25 gives scale 4 and alpha 0.25.
			float t = timeSinceStart/TransitionDuration;
			t = MyMath.Sqr(t);

			float scale = 1f + (1f - t)*4f;
			float alpha = t;

			var spriteBatch = ScreenManager.SpriteBatch;

			var viewport = ScreenManager.GraphicsDevice.Viewport;
			var titlePosition = new Vector2(viewport.Width / 2f, 80f);

			spriteBatch.Begin();
			// Multiplying by TransitionAlpha makes the screen's own fade apply on top of the intro
			// fade.
			spriteBatch.Draw(_titleWithOutline, titlePosition, null, Color.White * (alpha * TransitionAlpha),
				0, new Vector2(_titleWithOutline.Width / 2f, _titleWithOutline.Height / 2f), new Vector2(scale, scale), 0, 0);

			spriteBatch.End();
		}

		void DrawNormalTitle()
		{
			var device = ScreenManager.GraphicsDevice;
			var spriteBatch = ScreenManager.SpriteBatch;
			var viewport = ScreenManager.GraphicsDevice.Viewport;
			var titlePosition = new Vector2(viewport.Width / 2f, 80f);

			Vector2 titleShakeOffset = Vector2.Zero;
			if (_isShaking)
			{
				// The shake clock starts where the zoom ended.
				var timeSinceStart = (float)RoughTimerHelper.GetSecondsElapsedSince(_titleTransitionStart) - TransitionDuration;
				if (timeSinceStart < ShakeDuration)
				{
					// Shake amplitude falls linearly from 10 px to 0; halfway through, t is 0.5
					// and the offset is at most 5 px.
					var t = 1f - timeSinceStart/ShakeDuration;
					titleShakeOffset = MyRandom.Instance.NextVector(10f*t);

					// The menu entries shake with the title; they are reset to zero afterwards so
					// the menu does not stay displaced.
					EntriesOffset = titleShakeOffset;
				}
				else
				{
					_isShaking = false;
					EntriesOffset = Vector2.Zero;
				}
			}

			_titleRect = new Rectangle((int)(titlePosition.X - _title.Width / 2f), (int)(titlePosition.Y - _title.Height / 2f), _title.Width, _title.Height);

			device.SetRenderTarget(_renderTarget);
			// Clearing to transparent both removes the previous frame's content and gives the
			// blend mask zero alpha outside the title.
			device.Clear(Color.Transparent);

			spriteBatch.Begin();
			spriteBatch.Draw(_title, new Vector2(_renderTarget.Width / 2f, _renderTarget.Height / 2f), null, Color.White,
				0, new Vector2(_title.Width / 2f, _title.Height / 2f), Vector2.One, 0, 0);
			spriteBatch.End();

			// Must come after the title pass, because the blend state reads the alpha the title
			// just wrote.
			spriteBatch.Begin(0, _effectBlendState);
			foreach (var effect in _bloodEffects)
			{
				effect.Draw(spriteBatch);
			}
			spriteBatch.End();

			// Drawing returns to the screen manager's scaled target before the composed title goes
			// on screen.
			device.SetRenderTarget(ScreenManager.ScaledRenderTarget);
			spriteBatch.Begin();

			// Draw shadow offsetted
			spriteBatch.Draw(_titleShadow, titlePosition + titleShakeOffset, null, Color.White*TransitionAlpha,
				0, new Vector2(_titleShadow.Width / 2f, _titleShadow.Height / 2f), Vector2.One, 0, 0);

			// Draw title with red on white text
			spriteBatch.Draw(_renderTarget, titlePosition + titleShakeOffset, null, Color.White * TransitionAlpha,
				0, new Vector2(_renderTarget.Width / 2f, _renderTarget.Height / 2f), Vector2.One, 0, 0);
			
			// The build label sits centred below the title at y 115, drawn at 0.65 scale and
			// shaken with it.
			spriteBatch.DrawStringWithBlackOutlineAndShadow(ContentProvider.MediumTitleFont, _buildName,
				new Vector2(viewport.Width / 2f, 115f) + titleShakeOffset, Color.DarkGray* TransitionAlpha, 0f, _buildNameOrigin, 0.65f, SpriteEffects.None, 0f, 3f, 1f);

			spriteBatch.End();
		}

		public override void UnloadContent()
		{
			// Releases everything loaded through this screen's own content manager.
			_content.Unload();
		}
	}
}
