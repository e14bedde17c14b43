/*
 * Shows the multiplayer menu with matchmaking, hosting, server browsing and a back entry,
 * separated by spacers. Matchmaking and hosting open their screen directly once the start wizard
 * has been completed; otherwise they launch StartGameWizard with this screen as its parent.
 * Browsing always opens the server browser.
 */
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    internal class MultiplayerMenuScreen : MenuScreen
    {
        public MultiplayerMenuScreen() : base("Multiplayer")
        {
            // Moves the entries 39 pixels lower than the base default.
            EntriesStartPosition.Y += 39;

            var matchmakingMenuEntry = new MenuEntry("Matchmaking") {Scale = 1.375f};
            matchmakingMenuEntry.Selected += MatchmakingMenuEntrySelected;

            var hostGameMenuEntry = new MenuEntry("Host Game");
            hostGameMenuEntry.Selected += HostGameMenuEntrySelected;

            var browseMenuEntry = new MenuEntry("Browse Games");
            browseMenuEntry.Selected += BrowseMenuEntrySelected;

            var cancelMenuEntry = new MenuEntry("Back");
            cancelMenuEntry.Selected += OnCancel;

            AddMenuEntry(matchmakingMenuEntry);
            AddMenuEntry(new SpacerMenuEntry(1));
            AddMenuEntry(hostGameMenuEntry);
            AddMenuEntry(browseMenuEntry);
            AddMenuEntry(new SpacerMenuEntry(1));
            AddMenuEntry(cancelMenuEntry);
        }

        private void MatchmakingMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // GameOptions.HasRunStartWizard decides whether the wizard runs first; Host Game
            // applies the same check.
            if (GameOptions.HasRunStartWizard)
            {
                ScreenManager.AddScreen(new MatchmakingMenuScreen(false), e.PlayerIndex);
            }
            else
            {
                var wizard = new StartGameWizard(this, e.PlayerIndex, true, false);
                wizard.Start();
            }
        }
        
        private void HostGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            if (GameOptions.HasRunStartWizard)
            {
                ScreenManager.AddScreen(new HostGameScreen(false, false), e.PlayerIndex);
            }
            else
            {
                var wizard = new StartGameWizard(this, e.PlayerIndex, false, false);
                wizard.Start();
            }
        }

        private void BrowseMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.AddScreen(new BrowseOnlineServersScreen(), e.PlayerIndex);
        }
    }
}
