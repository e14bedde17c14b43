/*
 * Menu screen that shows downloaded leaderboards for the mission, difficulty and leaderboard type
 * chosen in its menu entries. Update rebuilds a level id from the current choices on each call,
 * and when it changes it resets paging and asks the downloader for fresh entries. Page Up and Page
 * Down move the offset by the downloader's page size and request again. LoadContent fixes a Back
 * entry to the bottom and sizes the table area between the menu entries and that button, and
 * Render draws whatever table the downloader has ready inside that area.
 */
using System.Collections.Generic;
using FinalDays.Client.Steam;
using FinalDays.Client.Services;
using FinalDays.Client.Services.Score;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Client.Services.Table;
using FinalDays.Common.Definitions;
using FinalDays.Common.Services.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    internal class SteamLeaderboardsScreen : MenuScreen
    {
        private readonly GameOptionsMenuProvider _gameOptionsMenuProvider;
        
        private readonly SteamLeaderboardDownloader _leaderboardDownloader;
        /// <summary>
        /// Maps each leaderboard version number to the label shown in the menu, so _version must
        /// always be one of these keys.
        /// </summary>
        private readonly Dictionary<int, string> _versionDescriptions = new Dictionary<int, string>
        {
            { 1, "Old (v0.27 and earlier)" },
            { 2, "Current" }
        };

        private Rectangle _tableRectangle;

        private const int TableBorderWidth = 10;
        private const int TableMarginWidth = 10;

        /// <summary>
        /// Starts as null, so Update's first comparison sees a change and makes the initial
        /// request, unless GetLevelId returns null.
        /// </summary>
        private string _levelId;
        private GameModeType _gameMode;
        private int _offset;
        /// <summary>
        /// Feeds into GetLevelId, so a different version yields a different level id and a fresh
        /// request on the next Update.
        /// </summary>
        private int _version = 2;

        public SteamLeaderboardsScreen()
            : base("Leaderboards")
        {
            EntriesStartPosition.Y = 120;

            _leaderboardDownloader = new SteamLeaderboardDownloader();
            
            _gameOptionsMenuProvider = GameOptionsMenuProvider.CreateNavigation(this);
            _gameOptionsMenuProvider.AddModeMenuEntries();

            OptionMenuEntry optionMenuEntry = new OptionMenuEntry("Leaderboard: ", () => GameOptions.GetLeaderboardTypeName(GameOptions.LeaderboardType));
            optionMenuEntry.OptionChanged += delegate (object sender, OptionChangedEventArgs args)
            {
                // Steps the enum in the requested direction and fetches again straight away,
                // because the leaderboard type is not part of the level id that Update watches.
                GameOptions.LeaderboardType = OptionMenuEntry.NavigateFromEnum(GameOptions.LeaderboardType, args.RequestedNavigation);
                RequestLeaderboards();
            };
            AddMenuEntry(optionMenuEntry);

            OptionMenuEntry versionMenuEntry = new OptionMenuEntry("Version: ", () => _versionDescriptions[_version]);
            versionMenuEntry.OptionChanged += delegate
            {
                _version = _version == 1 ? 2 : 1;
            };
        }

        public override void LoadContent()
        {
            base.LoadContent();

            // Measured after base.LoadContent, so the table's top edge sits below the menu entries
            // that already exist.
            float entriesHeight = GetEntriesHeight();
            
            var backMenuEntry = new MenuEntry("Back", null) { HasFixedPosition = true };
            backMenuEntry.Selected += OnCancel;
            AddMenuEntry(backMenuEntry);

            // Align to bottom of screen.
            int backMenuTopPosition = ScreenManager.ScaledRenderTarget.Height - backMenuEntry.GetHeight() - 15;
            // Position is the entry's center. With a 720-pixel target and a 40-pixel entry, the
            // top is 720 − 40 − 15 = 665 and the center is 685.
            backMenuEntry.Position = new Vector2(ScreenManager.ScaledRenderTarget.Width / 2f, backMenuTopPosition + backMenuEntry.GetHeight() / 2f);

            int tableTopPosition = (int) (EntriesStartPosition.Y + entriesHeight + 15);
            // Spans the full width less 10 pixels on each side. The table runs from 15 pixels
            // below the entries to 15 pixels above the Back entry.
            _tableRectangle = new Rectangle(TableBorderWidth * 1, tableTopPosition, ScreenManager.ScaledRenderTarget.Width - TableMarginWidth * 2, backMenuTopPosition - 15 - tableTopPosition);
        }

        public override void HandleInput(MenuInputState input)
        {
            base.HandleInput(input);

            int oldOffset = _offset;

            // Page Down has no upper limit here. Page Up only acts while the offset is positive,
            // so from 0 it cannot go negative.
            if (InputHandler.WasKeyPressed(Microsoft.Xna.Framework.Input.Keys.PageDown))
                _offset += _leaderboardDownloader.MaxEntries;

            if (InputHandler.WasKeyPressed(Microsoft.Xna.Framework.Input.Keys.PageUp) && _offset > 0)
                _offset -= _leaderboardDownloader.MaxEntries;

            // Requests only when a key actually moved the offset, so pressing Page Up at offset 0
            // does not fetch again.
            if (_offset != oldOffset)
                RequestLeaderboards();
        }
        
        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Recomputed on every call, so any change to mission, difficulty or version is noticed
            // within one frame.
            string selectedLevelId = ScoreManager.GetLevelId(_gameOptionsMenuProvider.SelectedMission.Id, _gameOptionsMenuProvider.SelectedDifficulty, _version);

            if (selectedLevelId != _levelId)
            {
                // Paging restarts at the first page whenever the level changes, before the new
                // request is sent.
                _offset = 0;
                _levelId = selectedLevelId;
                _gameMode = _gameOptionsMenuProvider.SelectedMission.ModeType;
                RequestLeaderboards();
            }
        }

        private void RequestLeaderboards()
        {
            _leaderboardDownloader.RequestLeaderboards(_gameMode, _levelId, GameOptions.LeaderboardType, _offset);
        }

        protected override void Render(GameTime gameTime)
        {
            base.Render(gameTime);

            var graphicsDevice = ScreenManager.GraphicsDevice;
            var spriteBatch = ScreenManager.SpriteBatch;

            spriteBatch.Begin();
            // The backdrop fades with the screen's transition alpha and reaches at most 50% black.
            spriteBatch.Draw(ContentProvider.BlankTexture, _tableRectangle, Color.Black * (0.5f * TransitionAlpha));
            DrawScoreTables(graphicsDevice, spriteBatch);
            spriteBatch.End();
        }
        
        private void DrawScoreTables(GraphicsDevice graphicsDevice, SpriteBatch spriteBatch)
        {
            int y = _tableRectangle.Y + TableBorderWidth;
             
            // Nothing is drawn while the downloader returns no view.
            ICellView leaderboardTableView = _leaderboardDownloader.GetTableView();

            // Centered horizontally in the viewport, with the x coordinate cut to a whole pixel,
            // and placed 10 pixels below the backdrop's top.
            if (leaderboardTableView != null)
                leaderboardTableView.Draw(spriteBatch, new Vector2((int) ((graphicsDevice.Viewport.Width - leaderboardTableView.Size.X) / 2f), y), TransitionAlpha);
        }
    }
}
