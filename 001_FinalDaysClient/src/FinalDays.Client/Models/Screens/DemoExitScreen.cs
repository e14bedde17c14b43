/*
 * Shows a popup with a thank-you title, a wrapped message and three entries: one opening an
 * information page, one opening the store page and one exiting. LoadContent wraps the message,
 * works out the popup height from it and measures where two runs of blank lines fall in it. Render
 * draws the background and text each frame and places the first two entries into those gaps, with
 * Exit pinned near the bottom. Cancelling or choosing Exit ends the whole game.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Extensions;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// Popup shown when leaving the demo, with entries to learn more about or buy the full version.
    /// </summary>
    internal class DemoExitScreen : MenuScreen
    {
        Texture2D _gradientTexture;
        SpriteFont _textFont;
        string _message;

        /// <summary>
        /// Default height; LoadContent replaces it with one measured from the wrapped message.
        /// </summary>
        private int Height { get; set; } = 656;

        const int HorizontalPadding = 32;
        const int VerticalPadding = 16;
        const int Width = 864;

        MenuEntry _learnMoreMenuEntry;
        MenuEntry _buyMenuEntry;
        MenuEntry _exitMenuEntry;

        /// <summary>
        /// Vertical distances from the message's top edge to the first two entries; LoadContent
        /// measures them and Render adds them to the message position.
        /// </summary>
        float _learnMoreMenuEntryOffset;
        float _buyMenuEntryOffset;

        public DemoExitScreen()
        {
            IsPopup = true;
            TransitionOnTime = TimeSpan.FromSeconds(0.2);
            TransitionOffTime = TimeSpan.FromSeconds(0.2);

            // These entries are flagged with fixed positions, and Render sets their positions
            // every frame.
            _learnMoreMenuEntry = new MenuEntry("Learn More") { HasFixedPosition = true };
            _learnMoreMenuEntry.Selected += (sender, args) =>
            {
                Program.OpenInGameUrl("http://game-info.example/");
            };

            _buyMenuEntry = new MenuEntry("Buy Full Version") { HasFixedPosition = true };
            _buyMenuEntry.Selected += (sender, args) =>
            {
                Program.OpenStorePage();
            };

            _exitMenuEntry = new MenuEntry("Exit") { HasFixedPosition = true };
            _exitMenuEntry.Selected += (sender, args) => OnCancel(args.PlayerIndex);

            AddMenuEntry(_learnMoreMenuEntry);
            AddMenuEntry(_buyMenuEntry);
            AddMenuEntry(_exitMenuEntry);
        }

        public override void LoadContent()
        {
            base.LoadContent();

            var content = ScreenManager.Game.Content;

            _gradientTexture = content.LoadRaw<Texture2D>("Graphics\\gradient");
            _textFont = ContentProvider.MediumFont;

            // Wrapped to 800 pixels. The two runs of five newlines are the gaps the first two
            // entries are placed into, so editing them moves those entries.
            _message = _textFont.WrapString("This demo version only contains 2 maps, 4 ammo types, and 2 music tracks.\n\n" +
                        "The full version has:\n" +
                        "   - Additional game modes and maps!\n" +
                        "   - Randomly generated levels!\n" +
                        "   - More ammo types and explosives!\n" +
                        "   - More kick ass music!\n" +
                        "   - Achievements, leaderboards, and more!\n\n\n\n\n" +
                        "The full version of Final Days is available now on Steam:\n\n\n\n\n" +
                        "I hope you enjoyed playing Final Days! :)\n\n" +
                        "Cheers,\nSam (Sample Studio)\n", 800);
            
            var font = ScreenManager.Font;

            // Height is two title line spacings plus the message height, the Exit entry height and
            // HorizontalPadding.
            Height = font.LineSpacing * 2 + (int)_textFont.MeasureString(_message).Y + _exitMenuEntry.GetHeight() + HorizontalPadding;

            // Centres an entry within the height of three text lines, then lifts it 8 pixels.
            float entryOffset = (_textFont.MeasureString("\n\n\n").Y - _buyMenuEntry.GetHeight()) / 2 - 8;
            // The +1 measures the message through the first newline of the first gap, so the
            // offset lands in that gap.
            int index = _message.IndexOf("\n\n\n") + 1;
            _learnMoreMenuEntryOffset = _textFont.MeasureString(_message.Substring(0, index)).Y + entryOffset;

            // Searching from six characters on skips past the first run of newlines, so the second
            // gap is found.
            index = _message.IndexOf("\n\n\n", index + 6) + 1;
            _buyMenuEntryOffset = _textFont.MeasureString(_message.Substring(0, index)).Y + entryOffset;

            // Clearing ControllingPlayer lets any player use the popup, and the last entry, Exit,
            // starts selected.
            ControllingPlayer = null;
            SelectedEntry = MenuEntries.Count - 1;
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Cancelling exits the whole game, not just this popup.
            ScreenManager.ExitGame();
        }

        protected override void Render(GameTime gameTime)
        {
            var batch = ScreenManager.SpriteBatch;

            // Darken down any other screens that were drawn beneath the popup.
            ScreenManager.FadeBackBufferToBlack(TransitionAlpha * 0.7f);

            var viewport = ScreenManager.GraphicsDevice.Viewport;

            // Center the message text in the viewport.
            float hCenter = viewport.Width / 2;
            // The background is centred in the viewport at the fixed 864-pixel width and the
            // measured height.
            Rectangle bgRectangle = new Rectangle((viewport.Width - Width) / 2, (viewport.Height - Height) / 2, Width, Height);

            // Draw the background rectangle.
            batch.Begin();
            batch.Draw(_gradientTexture, bgRectangle, Color.White * (0.9f * TransitionAlpha));

            float horizontalPadding = HorizontalPadding;
            float verticalPadding = VerticalPadding;

            int y = bgRectangle.Y + VerticalPadding;
            SpriteFont normalFont = ScreenManager.Font;

            var titleMessage = "Thanks for playing the Final Days demo!";
            var titleMessageSize = normalFont.MeasureString(titleMessage);

            // An origin at half the title width centres the title on hCenter.
            batch.DrawStringWithBlackOutline(normalFont, titleMessage, new Vector2(hCenter, y), MenuConstants.TitleColor * TransitionAlpha, 0, new Vector2(titleMessageSize.X / 2, 0), 1.0f, SpriteEffects.None);
            y += normalFont.LineSpacing * 2;

            batch.DrawStringWithBlackOutline(_textFont, _message, new Vector2(bgRectangle.X + horizontalPadding, y), MenuConstants.TitleColor * TransitionAlpha);

            // Positions are set before base.Render, so the entries are drawn this frame inside the
            // message gaps.
            _learnMoreMenuEntry.Position = new Vector2(hCenter, y + _learnMoreMenuEntryOffset);
            _buyMenuEntry.Position = new Vector2(hCenter, y + _buyMenuEntryOffset);
            _exitMenuEntry.Position = new Vector2(hCenter, bgRectangle.Bottom - verticalPadding - _exitMenuEntry.GetHeight() / 2f);

            batch.End();
            // base.Render runs last, after the popup's own batch has ended.
            base.Render(gameTime);
        }

    }
}
