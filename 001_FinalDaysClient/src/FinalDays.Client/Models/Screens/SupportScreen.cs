/*
 * Builds the info and contact menu. Two entries push the credits and changelog screens for the
 * player who selects them, six open web pages through Program.OpenInGameUrl, and Back is wired to
 * OnCancel. Entries are created in one order but shown in the order of the AddMenuEntry calls,
 * with 0.5 spacers splitting them into groups.
 */
using FinalDays.Client.Services.ScreenManagement.Menus;

namespace FinalDays.Client.Models.Screens
{
    class SupportScreen : MenuScreen
    {
        public SupportScreen()
            : base("Info / Contact")
        {
            // Create our menu entries.
            var creditsMenuEntry = new MenuEntry("Credits");
            var changelogMenuEntry = new MenuEntry("Changelog");
            var websiteMenuEntry = new MenuEntry("Official Website");
            var twitterMenuEntry = new MenuEntry("Latest News on Twitter");
            var contactMenuEntry = new MenuEntry("Contact Example Studio");
            var forumsMenuEntry = new MenuEntry("Forums");
            var discordMenuEntry = new MenuEntry("Join the community on Discord");
            var helpMenuEntry = new MenuEntry("Help and Support");
            var backMenuEntry = new MenuEntry("Back");

            // Hook up menu event handlers.
            creditsMenuEntry.Selected += (sender, args) => ScreenManager.AddScreen(new CreditsScreen(), args.PlayerIndex);
            // Pushing the screen for args.PlayerIndex gives it to whichever player made the
            // selection.
            changelogMenuEntry.Selected += (sender, args) => ScreenManager.AddScreen(new ChangelogScreen(), args.PlayerIndex);
            websiteMenuEntry.Selected += (sender, args) => Program.OpenInGameUrl("http://finaldays.example/");
            twitterMenuEntry.Selected += (sender, args) => Program.OpenInGameUrl("http://twitter.com/examplestudio/");
            contactMenuEntry.Selected += (sender, args) => Program.OpenInGameUrl("http://studio.example/contact/");
            forumsMenuEntry.Selected += (sender, args) => Program.OpenInGameUrl("http://steamcommunity.com/app/STEAM_APP_ID/discussions/");
            discordMenuEntry.Selected += (sender, args) => Program.OpenInGameUrl("https://discord.gg/finaldays");
            helpMenuEntry.Selected += (sender, args) => Program.OpenInGameUrl("https://steamcommunity.com/app/STEAM_APP_ID/discussions/0/350541595121344902/");
            // Back reuses OnCancel instead of having a handler of its own.
            backMenuEntry.Selected += OnCancel;

            // Add entries to the menu.
            AddMenuEntry(creditsMenuEntry);
            AddMenuEntry(changelogMenuEntry);
            // The spacers split the list into four blocks: credits and changelog, the website and
            // community links, help and contact, then Back.
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            // The links are shown as website, forums, Discord, then Twitter, which differs from
            // the order they were created in.
            AddMenuEntry(websiteMenuEntry);
            AddMenuEntry(forumsMenuEntry);
            AddMenuEntry(discordMenuEntry);
            AddMenuEntry(twitterMenuEntry);
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(helpMenuEntry);
            AddMenuEntry(contactMenuEntry);
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(backMenuEntry);
        }
    }
}
