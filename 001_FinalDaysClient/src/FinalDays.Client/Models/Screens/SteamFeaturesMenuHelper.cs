/*
 * Appends Achievements and Leaderboards entries to the end of a given menu screen. The first opens
 * the achievements page through SteamApiHelper; the second pushes a SteamLeaderboardsScreen for
 * the player who selected it.
 */
using FinalDays.Client.Services.ScreenManagement.Menus;

namespace FinalDays.Client.Models.Screens
{
    static class SteamFeaturesMenuHelper
    {
        public static void AddAchievementsAndLeaderboardsEntries(MenuScreen menuScreen)
        {
            // Create our menu entries.
            var achievementsMenuEntry = new MenuEntry("Achievements");
            var leaderboardsMenuEntry = new MenuEntry("Leaderboards");

            // Hook up menu event handlers.
            achievementsMenuEntry.Selected += (sender, args) => SteamApiHelper.OpenAchievementsPage();
            // The lambda captures menuScreen, so the leaderboard screen goes onto that screen's
            // manager.
            leaderboardsMenuEntry.Selected += (sender, args) => menuScreen.ScreenManager.AddScreen(
                new SteamLeaderboardsScreen(), args.PlayerIndex);

            // Add entries to the menu.
            menuScreen.AddMenuEntry(achievementsMenuEntry);
            menuScreen.AddMenuEntry(leaderboardsMenuEntry);
        }
    }
}
