/*
 * Builds a pause submenu made up of the achievement and leaderboard entries supplied by a shared
 * helper, a help entry that opens a support discussion page in the game, and a Back entry,
 * separated by half-height spacers.
 */
using FinalDays.Client.Services.ScreenManagement.Menus;

namespace FinalDays.Client.Models.Screens
{
    internal class SecondaryPauseMenuScreen : MenuScreen
    {
        public SecondaryPauseMenuScreen() : base("More...")
        {
            var helpMenuEntry = new MenuEntry("Help and Support");
            helpMenuEntry.Selected += (sender, args) =>
                Program.OpenInGameUrl("https://steamcommunity.com/app/459830/discussions/0/350541595121344902/");

            var backMenuEntry = new MenuEntry("Back");
            backMenuEntry.Selected += OnCancel;

            // The helper's entries are added first, so they head the list above the help entry.
            SteamFeaturesMenuHelper.AddAchievementsAndLeaderboardsEntries(this);
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(helpMenuEntry);
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(backMenuEntry);
        }
    }
}
