using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Client.Services.Network;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// Puts an extra entry on the base server browser that switches to the online browser.
    /// </summary>
    class BrowseLanServersScreen : BrowseServersScreen
    {
        public BrowseLanServersScreen() : base("Join LAN Game", new LanServerFinder())
        {
            // Add another menu entry for browsing for online games.
            var onlineServersMenuEntry = new MenuEntry("Browse Online Games");
            onlineServersMenuEntry.Selected += BrowseOnlineGamesMenuEntrySelected;
            // Inserted before the spacer, so index 1 counts only the base entries; once the spacer
            // goes in at 0, this entry sits at index 2.
            InsertMenuEntry(1, onlineServersMenuEntry);

            // Put a spacer at the top of the menu entries.
            InsertMenuEntry(0, new SpacerMenuEntry(1));
        }

        void BrowseOnlineGamesMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // Exit to the online finder.
            var screen = new BrowseOnlineServersScreen();
            // Adds the online browser, then exits this one, so the two replace each other rather
            // than stacking.
            ScreenManager.AddScreen(screen, e.PlayerIndex);
            ExitScreen();
        }
    }
}
