/*
 * Adds a side panel to a menu screen that shows the focused option's long title and wrapped
 * description, and it slides in and out with the screen transition. Cancelling raises Cancelled
 * before the base menu handles the cancel. Picking a locked option shows an OK message box with
 * that option's own text, or with a shared default when the option has none. The panel is drawn
 * after the menu itself, so it sits on top.
 */
using System;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    internal partial class OptionSelectScreenWithDescription<T> : MenuScreen
    {
        public event EventHandler<T> OptionSelected;
        public event EventHandler Cancelled;

        private MenuOption<T> _focusedOption;
        public string DefaultLockedMessage { get; set; }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Listeners are notified before the base cancel handling runs, so they see the cancel
            // while this screen is still active.
            Cancelled?.Invoke(this, EventArgs.Empty);
            base.OnCancel(playerIndex);
        }

        private void ShowLockedMessage(MenuOption<T> option)
        {
            // Uses the screen-wide DefaultLockedMessage when the option is null or its
            // LockedMessage is null.
            var messageBox = MessageBoxScreen.CreateOk(option?.LockedMessage ?? DefaultLockedMessage);
            ScreenManager.AddScreen(messageBox, ControllingPlayer);
        }

        protected override void Render(GameTime gameTime)
        {
            base.Render(gameTime);

            // With no focused option, only the base menu is drawn.
            if (_focusedOption == null)
                return;

            var optionFont = ContentProvider.MediumTitleFont;
            var font = ContentProvider.LargeFont;
            float yPos = EntriesStartPosition.Y - 4f;
            float xPos = EntriesStartPosition.X + 320f;
            // The panel starts 320 px right of the entries, and its width is what remains with a
            // right margin equal to the entries' left offset. For example, a 1280 px viewport with
            // entries at X=100 gives xPos 420 and width 760.
            float size = ScreenManager.GraphicsDevice.Viewport.Width - xPos - EntriesStartPosition.X;

            string description = font.WrapString(_focusedOption.Description, size);
            // Squaring the transition position eases the slide. At position 0.5 the offset is
            // 0.25×512 = 128 px, shifted left while transitioning on and right otherwise.
            var horizPosition = (float)Math.Pow(TransitionPosition, 2);
            if (ScreenState == ScreenState.TransitionOn)
                xPos -= horizPosition * 512;
            else
                xPos += horizPosition * 512;

            var spriteBatch = ScreenManager.SpriteBatch;
            spriteBatch.Begin();

            // The backdrop reaches 10 px past the text on each side and 6 px above it, and its
            // height covers the title line, the description and 20 px of padding.
            var rect = new Rectangle(
                (int)xPos - 10, (int)yPos - 6, (int)size + 20,
                (int)(optionFont.LineSpacing + font.MeasureString(description).Y + 20));
            spriteBatch.Draw(ContentProvider.BlankTexture, rect, Color.Black * (0.5f * TransitionAlpha));

            spriteBatch.DrawStringWithBlackOutlineAndShadow(
                optionFont,
                _focusedOption.LongTitle,
                new Vector2(xPos, yPos),
                MenuConstants.TitleColor * TransitionAlpha, 0,
                Vector2.Zero, 1.0f, SpriteEffects.None, 0, 2f);
            spriteBatch.DrawStringWithBlackOutlineAndShadow(
                font,
                description,
                new Vector2(xPos, yPos + optionFont.LineSpacing),
                MenuConstants.InactiveEntryColor * TransitionAlpha);
            spriteBatch.End();
        }
    }
}
