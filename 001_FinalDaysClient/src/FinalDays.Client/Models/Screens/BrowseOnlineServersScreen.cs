/*
 * Runs the online server browser as a menu with a refresh entry limited by a cooldown, plus an
 * entry that switches to the LAN browser. Starting a query disables the refresh entry. The
 * finder's success or failure event then sets a time in _enableRefreshAt, and Update checks that
 * time every frame and re-enables the entry once it has passed. A failed query posts an
 * unavailable message and sets a flag, so the re-enable step keeps that message instead of
 * replacing it.
 */
using System;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Client.Services.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    class BrowseOnlineServersScreen : BrowseServersScreen
    {
        readonly MenuEntry _refreshMenuEntry;
        /// <summary>
        /// Null while no re-enable is pending; EnableRefreshMenuEntry sets it back to null, so the
        /// check in Update fires once per scheduled time.
        /// </summary>
        DateTime? _enableRefreshAt;
        bool _hasOtherMessage;

        const double MinRefreshInterval = 5d;

        public BrowseOnlineServersScreen()
            : base("Join Online Game", new OnlineServerFinder())
        {
            ServerFinder.QuerySucceeded += (sender, args) =>
                {
                    // After a success the refresh entry stays disabled for MinRefreshInterval
                    // seconds, so refreshes come at most once every five seconds.
                    _enableRefreshAt = DateTime.Now.AddSeconds(MinRefreshInterval);
                };
            ServerFinder.QueryFailed += (sender, args) => SetServerUnavailableMessage();

            // Set up the refresh menu entry.
            _refreshMenuEntry = new MenuEntry(String.Empty) { Enabled = false };
            _refreshMenuEntry.Selected += RefreshMenuEntrySelected;

            // Add another menu entry for browsing for LAN games.
            var lanServersMenuEntry = new MenuEntry("Browse LAN Games");
            lanServersMenuEntry.Selected += BrowseLanGamesMenuEntrySelected;
            // This runs before the refresh entry is inserted at index 0, so index 1 is counted in
            // the list as it stands before the refresh entry goes on top.
            InsertMenuEntry(1, lanServersMenuEntry);

            // Add a refresh option at the top.
            InsertMenuEntry(0, _refreshMenuEntry);
        }

        void RefreshMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // Selection is ignored while the entry is disabled, so no new query can start during a
            // cooldown or while one is running.
            if (!_refreshMenuEntry.Enabled)
                return;
            QueryForServers();
        }

        void BrowseLanGamesMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // Exit to the LAN finder.
            var screen = new BrowseLanServersScreen();
            ScreenManager.AddScreen(screen, e.PlayerIndex);
            ExitScreen();
        }

        protected override void QueryForServers()
        {
            // Refresh the browser.
            BrowserMessage = FindingGamesMessage;
            IsFindingGames = true;
            AnimationCounter = 0;
            _refreshMenuEntry.Text = "Refreshing...";
            _refreshMenuEntry.Enabled = false;

            base.QueryForServers();
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Check if it's time to enable the refresh menu entry.
            if (_enableRefreshAt.HasValue && DateTime.Now >= _enableRefreshAt)
                EnableRefreshMenuEntry();
        }

        void SetServerUnavailableMessage()
        {
            BrowserMessage = "SERVER BROWSER IS CURRENTLY UNAVAILABLE.\nPLEASE TRY AGAIN LATER.";
            IsFindingGames = false;
            _hasOtherMessage = true;
            _enableRefreshAt = DateTime.Now.AddSeconds(2d); // Finding servers failing, can try again sooner
        }

        void EnableRefreshMenuEntry()
        {
            // A failure message from SetServerUnavailableMessage is kept and the flag is cleared,
            // so only the next cycle falls back to NO GAMES FOUND. For example, a failure at t
            // enables the entry at t+2 with the unavailable text, and a later success at t' shows
            // NO GAMES FOUND at t'+5.
            if (!_hasOtherMessage)
                BrowserMessage = "NO GAMES FOUND";
            else
                _hasOtherMessage = false;
            IsFindingGames = false;
            _refreshMenuEntry.Text = "Refresh";
            _refreshMenuEntry.Enabled = true;
            _enableRefreshAt = null;
        }
    }
}
