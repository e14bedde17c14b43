/*
 * Shows a modal popup with a message and one to three selectable entries, and turns a selection
 * into events. The static factories build the entries through the protected constructor and
 * AddMessageBoxOption, and each accept entry carries its own option index. LoadContent then wraps
 * the message, measures the box and positions every entry present at that point, so entries must
 * be added before it runs. An accept entry raises Accepted then Closed, while the cancel entry or
 * OnCancel raises Cancelled then Closed; both paths then call ExitScreen. Render fades whatever is
 * behind, stretches a gradient over the measured area plus padding, and draws the text and
 * entries.
 */
using System;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// A popup message box screen, used to display "are you sure?"
    /// confirmation messages.
    /// </summary>
    class MessageBoxScreen : MenuScreen
    {
        public event EventHandler<MessageBoxEventArgs> Accepted;
        public event EventHandler<PlayerIndexEventArgs> Cancelled;
        public event EventHandler<PlayerIndexEventArgs> Closed;

        /// <summary>
        /// Holds the message with a trailing newline added by the constructor; LoadContent replaces
        /// it with its wrapped form, which Render draws.
        /// </summary>
        string _message;
        Texture2D _gradientTexture;
        /// <summary>
        /// Width and height of the message plus entries, before padding. LoadContent sets it and
        /// widens X to the widest entry; Render reads it to size and centre the gradient.
        /// </summary>
        Vector2 _totalInnerSize;

        const int HorizontalPadding = 32;
        const int VerticalPadding = 16;


        /// <summary>
        /// Constructor automatically includes the standard "A=ok"
        /// usage text prompt.
        /// </summary>
        public static MessageBoxScreen CreateOk(string message)
        {
            // Only the OK entry is added, and the "Cancel" text goes unused because includeCancel
            // is false. OnCancel can still close the box and raise Cancelled.
            return new MessageBoxScreen(message, true, false, "OK", "Cancel");
        }

        /// <summary>
        /// Constructor automatically includes the standard "A=ok, B=cancel"
        /// usage text prompt.
        /// </summary>
        public static MessageBoxScreen CreateOkCancel(string message)
        {
            return new MessageBoxScreen(message, true, true, "OK", "Cancel");
        }

        /// <summary>
        /// Constructor automatically includes the standard "A=yes, B=no"
        /// usage text prompt.
        /// </summary>
        public static MessageBoxScreen CreateYesNo(string message)
        {
            return new MessageBoxScreen(message, true, true, "Yes", "No");
        }

        /// <summary>
        /// Constructor automatically creates the needed screen with "A=option1, B=cancel" as the default settings
        /// </summary>
        public static MessageBoxScreen CreateCustom(string message, string option1Text, string option2Text = null, string option3Text = null)
        {
            // No cancel entry is added. Option 1 reports index 0, option 2 reports 1 and option 3
            // reports 2. The index is fixed by the parameter, not the position: with an empty
            // option2Text and a set option3Text, the second entry on screen reports 2.
            var screen = new MessageBoxScreen(message, true, false, option1Text, "Cancel");

            // Add option 2 and 3 if they exists
            if (!string.IsNullOrEmpty(option2Text))
            {
                screen.AddMessageBoxOption(option2Text, 1);
            }

            if (!string.IsNullOrEmpty(option3Text))
            {
                screen.AddMessageBoxOption(option3Text, 2);
            }

            return screen;
        }

        protected MessageBoxScreen(string message, bool includeOk, bool includeCancel, string okText = "OK", string cancelText = "Cancel")
        {
            _message = message + "\n";
            IsPopup = true;

            TransitionOnTime = TimeSpan.FromSeconds(0.2);
            TransitionOffTime = TimeSpan.FromSeconds(0.2);

            if (includeOk)
            {
                // Without an explicit index, the OK entry reports option index 0 in
                // MessageBoxEventArgs.
                AddMessageBoxOption(okText);
            }

            if (includeCancel)
            {
                var cancelMenuEntry = new MenuEntry(cancelText);
                // The cancel entry takes the same path as OnCancel, so both raise Cancelled and
                // then Closed.
                cancelMenuEntry.Selected += (sender, e) => MessageBoxCancelled(e.PlayerIndex);
                AddMenuEntry(cancelMenuEntry);
            }
        }

        private void AddMessageBoxOption(string text, int optionIndex = 0)
        {
            var menuEntry = new MenuEntry(text);
            // The lambda captures optionIndex, so each entry reports the index it was added with,
            // not its menu position.
            menuEntry.Selected += (sender, e) => MessageBoxAccepted(e.PlayerIndex, optionIndex);

            AddMenuEntry(menuEntry);
        }

        public override void LoadContent()
        {
            base.LoadContent();

            var content = ScreenManager.Game.Content;
            _gradientTexture = content.LoadRaw<Texture2D>(@"Graphics\gradient");

            var font = ScreenManager.Font;
            var menuEntryHeight = GetEntriesHeight();
            var renderTarget = (Texture2D)ScreenManager.ScaledRenderTarget;

            // The text is wrapped at a width of 672 in the font's measuring units before
            // MeasureString, so every size below is that of the wrapped text.
            _message = font.WrapString(_message, 672);

            var messageSize = font.MeasureString(_message);
            _totalInnerSize = messageSize + new Vector2(0, menuEntryHeight);

            var left = renderTarget.Width / 2;
            // The cursor starts at the bottom of the message. The message-plus-entries block is
            // centred vertically on the render target, and the entries stack below the message.
            var topOfAllLines = (renderTarget.Height - _totalInnerSize.Y) / 2 + messageSize.Y;
            var firstLine = true;
            foreach (var menuEntry in MenuEntries)
            {
                // Each entry gets a slot: half the line spacing before it (skipped for the first),
                // half its height, its position, then the other half height and half spacing. With
                // two entries 30 high and spacing 10, the centres land 15 and 55 below the
                // message, leaving a full gap of 10 between the entries.
                var lineSpacing = GetLineSpacing(menuEntry)*0.5f;
                if (firstLine)
                {
                    firstLine = false;
                }
                else
                {
                    topOfAllLines += lineSpacing;
                }
                var entryHeight = menuEntry.GetHeight() * 0.5f;
                topOfAllLines += entryHeight;

                // X is the horizontal centre of the render target.
                menuEntry.Position = new Vector2(left, topOfAllLines);

                topOfAllLines += entryHeight + lineSpacing;

                float entryWidth = menuEntry.GetSelectedSize().X;
                // Only the width grows to fit the widest selected entry; the height stays the
                // value taken from GetEntriesHeight.
                if (entryWidth > _totalInnerSize.X)
                {
                    _totalInnerSize.X = entryWidth;
                }
            }
        }

        protected void MessageBoxAccepted(PlayerIndex playerIndex, int optionIndex = 0)
        {
            // Accepted fires before Closed, and both fire before ExitScreen is called.
            Accepted?.Invoke(this, new MessageBoxEventArgs(playerIndex, optionIndex));
            Closed?.Invoke(this, new PlayerIndexEventArgs(playerIndex));

            ExitScreen();
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            MessageBoxCancelled(playerIndex);
        }

        protected void MessageBoxCancelled(PlayerIndex playerIndex)
        {
            Cancelled?.Invoke(this, new PlayerIndexEventArgs(playerIndex));
            Closed?.Invoke(this, new PlayerIndexEventArgs(playerIndex));

            ExitScreen();
        }

        protected override void Render(GameTime gameTime)
        {
            var spriteBatch = ScreenManager.SpriteBatch;
            var font = ScreenManager.Font;

            // Darkens the screens behind to at most 70% black, scaled by TransitionAlpha so the
            // darkening fades with the box.
            ScreenManager.FadeBackBufferToBlack(TransitionAlpha * 0.7f);

            // Center the message text in the viewport.
            var viewport = ScreenManager.GraphicsDevice.Viewport;
            var viewportSize = new Vector2(viewport.Width, viewport.Height);

            // The block is centred on the viewport. The gradient reaches 32 further out on each
            // side and 16 above, and its height adds 32, which is 16 above and 16 below. With a
            // 400 by 100 inner size on a 1280 by 720 viewport, the text starts at (440, 310) and
            // the rectangle is (408, 294, 464, 132).
            var gradientPosition = (viewportSize - _totalInnerSize)/2;
            
            var gradientRectangle = new Rectangle(
                (int)gradientPosition.X - HorizontalPadding,
                (int)gradientPosition.Y - VerticalPadding,
                (int)_totalInnerSize.X + (HorizontalPadding * 2),
                (int)_totalInnerSize.Y + (HorizontalPadding));

            var color = Color.White * TransitionAlpha;

            // Draw the message box
            spriteBatch.Begin();
            spriteBatch.Draw(_gradientTexture, gradientRectangle, Color.White * (0.9f * TransitionAlpha));
            // The message is drawn from the block's top-left corner, while the entries are drawn
            // at the positions set in LoadContent.
            spriteBatch.DrawStringWithBlackOutline(font, _message, gradientPosition, color);

            for (var i = 0; i < MenuEntries.Count; i++)
            {
                // An entry is highlighted only while IsActive is true and it is the selected
                // entry.
                var isSelected = (IsActive && (i == SelectedEntry));
                MenuEntries[i].Draw(isSelected, gameTime);
            }

            spriteBatch.End();
        }
    }
}
