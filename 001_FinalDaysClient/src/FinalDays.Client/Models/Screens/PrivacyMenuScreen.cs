/*
 * Provides a left-aligned menu for toggling anonymous analytics, with locked lines of explanatory
 * text and a Back entry. Each toggle is saved at once. When the screen is left, a message asks for
 * a restart if the setting differs from its value when the screen opened, and the screen closes
 * only after that message does. A dark backdrop is drawn behind the option and its info lines
 * before the menu renders.
 */
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Services.ProgressRepository;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    internal class PrivacyMenuScreen : MenuScreen
    {
        /// <summary>
        /// A snapshot taken at construction. Toggling twice restores the original value, so no
        /// restart message appears.
        /// </summary>
        private readonly bool _wasAnalyticsEnabled;

        public PrivacyMenuScreen() : base("Privacy")
        {
            Alignment = MenuAlignment.Left;
            _wasAnalyticsEnabled = GameSaveHelper.PersistentOptions.AnalyticsEnabled;

            var analyticsMenuEntry = new OptionMenuEntry(
                "Anonymous Analytics: ",
                () => GameSaveHelper.PersistentOptions.AnalyticsEnabled ? "Enabled" : "Disabled");
            analyticsMenuEntry.OptionChanged += AnalyticsMenuEntrySelected;
            AddMenuEntry(analyticsMenuEntry);

            AddInfoEntry("- When enabled, anonymous data will be collected for analytics purposes.");
            AddInfoEntry("- No personal data is collected.");
            AddInfoEntry("- This information is used by Example Studio to help improve and balance the game.");
            AddInfoEntry("- GameAnalytics (gameanalytics.com) is used to collect and process this data.");

            AddMenuEntry(new SpacerMenuEntry(0.5f));
            var backMenuEntry = new MenuEntry("Back");
            backMenuEntry.Selected += OnCancel;
            AddMenuEntry(backMenuEntry);
        }

        private void AddInfoEntry(string text)
        {
            // Info lines are locked, keep their letter case and are drawn at 75% scale.
            AddMenuEntry(new MenuEntry(text) { Locked = true, IsTextCaseSensitive = true, Scale = 0.75f });
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            if (GameSaveHelper.PersistentOptions.AnalyticsEnabled != _wasAnalyticsEnabled)
            {
                var messageBox = MessageBoxScreen.CreateOk("To apply this change, please exit and restart " +
                                                           "Final Days.");
                // The base cancel is deferred until the message box closes, so this screen stays
                // beneath the message.
                messageBox.Closed += (sender, args) => base.OnCancel(playerIndex);
                ScreenManager.AddScreen(messageBox, playerIndex);
            }
            else
            {
                base.OnCancel(playerIndex);
            }
        }

        private void AnalyticsMenuEntrySelected(object sender, OptionChangedEventArgs e)
        {
            // Flips the flag whatever the requested navigation direction, then saves straight
            // away.
            GameSaveHelper.PersistentOptions.AnalyticsEnabled = !GameSaveHelper.PersistentOptions.AnalyticsEnabled;
            GameSaveHelper.Save();
        }

        protected override void Render(GameTime gameTime)
        {
            float x = MenuEntries[0].Position.X - 27;
            // Leaves equal margins on both sides. For example, a 1280 px viewport with entries at
            // X=127 gives a width of 1280 − 2×100 = 1080.
            float width = ScreenManager.GraphicsDevice.Viewport.Width - (EntriesStartPosition.X - 27) * 2;

            var spriteBatch = ScreenManager.SpriteBatch;
            spriteBatch.Begin();
            // Entries 0 to 4 are the analytics option and the four info lines, in the order the
            // constructor adds them.
            DrawBackground(x, width, 0, 4);
            spriteBatch.End();

            // The backdrop is drawn first so that the menu text renders over it.
            base.Render(gameTime);
        }

        private void DrawBackground(float x, float width, int startMenuIndex, int endMenuIndex)
        {
            // Spans from half an entry's height above the first entry's centre to half a height
            // below the last one's, plus 10 px of padding above and below.
            float top = MenuEntries[startMenuIndex].Position.Y - MenuEntries[startMenuIndex].GetHeight() / 2;
            float bottom = MenuEntries[endMenuIndex].Position.Y + MenuEntries[endMenuIndex].GetHeight() / 2;
            var rect = new Rectangle((int)x, (int)top - 10, (int)width, (int)(bottom - top) + 20);
            ScreenManager.SpriteBatch.Draw(ContentProvider.BlankTexture, rect, Color.Black * (0.5f * TransitionAlpha));
        }
    }
}
