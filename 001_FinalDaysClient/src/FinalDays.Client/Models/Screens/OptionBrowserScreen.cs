/*
 * Presents a list of MenuOption values in a single-column browser on the left, with a Cancel entry
 * below it and a description box for the focused option on the right. LoadContent configures the
 * browser geometry before the base builds it, then adds one browser entry per option. Disabled
 * entries and spacers get no handlers, locked options show a message box, and the rest close the
 * screen and raise OptionSelected with the option's key. Cancelling raises Cancelled before the
 * base cancel handling runs.
 */
using System;
using System.Collections.Generic;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Client.Services.Table;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    internal class OptionBrowserScreen<T> : BrowserMenuScreen
    {
        public event EventHandler<T> OptionSelected;
        public event EventHandler Cancelled;
        
        private readonly IEnumerable<MenuOption<T>> _options;
        /// <summary>
        /// Holds the key of the option to preselect on load. It is compared with each option key by
        /// calling Equals on it, so a null value would throw there.
        /// </summary>
        private readonly T _currentOption;
        private MenuOption<T> _focusedOption;
        public string DefaultLockedMessage { get; set; } = "This option is not available!";

        public OptionBrowserScreen(string title, IEnumerable<MenuOption<T>> options, T currentOption) : base(title, hasBrowserHeaders: false)
        {
            _options = options;
            _currentOption = currentOption;
            
            Alignment = MenuAlignment.Left;
            IsPageNavAutoHidden = true;
            
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            var cancelEntry = new MenuEntry("Cancel");
            cancelEntry.Selected += OnCancel;
            AddMenuEntry(cancelEntry);
        }

        public override void LoadContent()
        {
            // These settings must come before base.LoadContent, which sizes the browser from
            // EntriesStartPosition, BrowserTop, BrowserLeft, BrowserRight, the margins and
            // BrowserFont.
            AlignEntriesToBottom();
            
            BrowserFont = ContentProvider.LargeFont;
            BrowserMarginHeight = 10;

            BrowserTop = 160 - BrowserMarginHeight;

            var renderTarget = ScreenManager.ScaledRenderTarget;
            // Places the left edge 32 pixels inside a centered 4:3 area, minus the margin. At
            // 1920x1080: (1920 - 1440) / 2 = 240, so 32 + 240 - 10 = 262. BrowserRight then leaves
            // a browser exactly 310 pixels wide.
            BrowserLeft = (32 + Math.Max(((renderTarget.Width - (renderTarget.Height * 4 / 3)) / 2), 0)) - BrowserMarginWidth;
            BrowserRight = renderTarget.Width - (BrowserLeft + 310);
            
            base.LoadContent();
            
            // This count is taken after the base has inserted the arrow entries; each browser
            // entry added below goes ahead of them.
            var initialMenuEntryCount = MenuEntries.Count;
            foreach (var option in _options)
            {
                var entry = AddBrowserMenuEntry(option);
                // Disabled options and spacers still take a line but get no handlers. They are
                // never preselected, because the loop continues before the key check.
                if (!option.Enabled || option.IsSpacer)
                {
                    entry.Enabled = false;
                    continue;
                }

                if (option.IsLocked)
                {
                    entry.Selected += (sender, args) => ShowLockedMessage(option);
                }
                else
                {
                    entry.Selected += (sender, args) =>
                    {
                        // The screen starts exiting before subscribers are told the chosen key.
                        ExitScreen();
                        OptionSelected?.Invoke(this, option.Key);
                    };
                }
                
                entry.Focused += (sender, args) =>
                {
                    // Tracks the last focused option for the description box drawn in Render. It
                    // stays null until an enabled option gains focus.
                    _focusedOption = option;
                };
                
                if (_currentOption.Equals(option.Key))
                {
                    // After the k-th option is added, the count is the initial count plus k, so
                    // this yields k - 1, which is that entry's index at the front of MenuEntries.
                    SelectedEntry = MenuEntries.Count - initialMenuEntryCount - 1;
                }
            }
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            Cancelled?.Invoke(this, EventArgs.Empty);
            base.OnCancel(playerIndex);
        }

        private void ShowLockedMessage(MenuOption<T> option)
        {
            // Uses the option's own LockedMessage, falling back to DefaultLockedMessage when it is
            // null.
            var messageScreen = MessageBoxScreen.CreateOk(option?.LockedMessage ?? DefaultLockedMessage);
            ScreenManager.AddScreen(messageScreen, ControllingPlayer);
        }

        protected override void Render(GameTime gameTime)
        {
            base.Render(gameTime);

            if (_focusedOption == null)
            {
                return;
            }
            
            // Draw menu title
            var titleFont = ContentProvider.MediumTitleFont;
            var bodyFont = ContentProvider.LargeFont;
            var titleY = (float) 156;
            var titleX = EntriesStartPosition.X + 320;
            var mainWidth = ScreenManager.GraphicsDevice.Viewport.Width - titleX - (EntriesStartPosition.X);
            // The description is wrapped to the width between the box's left edge and the
            // viewport's right edge, less EntriesStartPosition.X.
            var description = bodyFont.WrapString(_focusedOption.Description, mainWidth);
            // The box slides by the square of TransitionPosition times 512 pixels: it is shifted
            // left while transitioning on and right otherwise.
            var positionDelta = (float) Math.Pow(TransitionPosition, 2);
            if (ScreenState == ScreenState.TransitionOn)
            {
                titleX -= (positionDelta * 512);
            }
            else
            {
                titleX += (positionDelta * 512);
            }
            
            var spriteBatch = ScreenManager.SpriteBatch;
            spriteBatch.Begin();
            
            // Render background box
            var descriptionRect = new Rectangle((int) titleX - 10, (int) titleY - 6, (int) mainWidth + 20, (int) (titleFont.LineSpacing + bodyFont.MeasureString(description).Y + 20));
            spriteBatch.Draw(ContentProvider.BlankTexture, descriptionRect, Color.Black * (TransitionAlpha * 0.5f));

            // Render option metadata
            spriteBatch.DrawStringWithBlackOutlineAndShadow(titleFont, _focusedOption.LongTitle, new Vector2(titleX, titleY), MenuConstants.TitleColor * TransitionAlpha, 0, new Vector2(), 1, SpriteEffects.None, 0, 2, 1);
            spriteBatch.DrawStringWithBlackOutlineAndShadow(bodyFont, description, new Vector2(titleX, titleY + titleFont.LineSpacing), MenuConstants.InactiveEntryColor * TransitionAlpha, 0, new Vector2(), 1, SpriteEffects.None, 0, 2, 1);
            
            spriteBatch.End();
        }

        protected override TextColumnView[] GetBrowserColumns(List<VirtualMenuEntry> visibleEntries)
        {
            // Create regular column first
            var leftColumn = new TextColumnView(null, ColumnAlignment.Left);
            foreach (var entry in visibleEntries)
            {
                var option = (MenuOption<T>) entry.Tag;
                // Disabled entries, spacers included, use the disabled color; the selected entry
                // uses the highlight color and all others the inactive color. Spacers render as
                // empty lines, so they keep their slot on the page.
                var color = !entry.Enabled
                    ? MenuConstants.DisabledEntryColor
                    : entry.IsSelected
                        ? MenuConstants.HighlightColor
                        : MenuConstants.InactiveEntryColor;
                leftColumn.AddLine(option.IsSpacer ? "" : option.Title.ToUpper(), color, BrowserFont);
            }
            
            return new []
            {
                leftColumn
            };
        }
    }
}
