/*
 * Base for menu screens: it holds an ordered list of entries, tracks the selected one, and routes
 * input, updates and drawing to them. HandleInput gives all input to an entry that is controlling
 * input. Otherwise it checks the mouse, then up/down navigation, then select and cancel. Update
 * keeps the selection on a selectable entry, updates every entry, and calls OnFocus and plays the
 * hover sound when the selection changes. Render recomputes the column layout on each draw, then
 * draws the entries, the title and, with a controlling player, the button prompts. Input and
 * update index the selected entry directly, so at least one entry must exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FinalDays.Client.Services.Input;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Services.ScreenManagement.Menus
{
    abstract class MenuScreen : ScaledGameScreen
    {
        protected const int ScreenMargin = 15;
        protected const float LineSpacingFactor = 1.25f;

        private readonly List<MenuEntry> _menuEntries = new List<MenuEntry>();
        /// <summary>
        /// Stays true until the first Update finishes, so focusing the initial entry on opening
        /// plays no hover sound.
        /// </summary>
        private bool _hasJustOpened = true;
        private int _selectedEntry;
        /// <summary>
        /// Starts at -1 so the first Update always sees a change and calls OnFocus on the initial
        /// entry.
        /// </summary>
        private int _lastSelectedEntry = -1;
        private readonly string _menuTitle;
        /// <summary>
        /// Lets the mouse act only when it moves or clicks, so a cursor resting over an entry does
        /// not override keyboard or pad navigation.
        /// </summary>
        private Point _lastMousePosition;
        private StringBuilder _stringBuilder = new StringBuilder();

        /// <summary>
        /// Y is the top of the first entry row; X is recomputed from Alignment on every layout
        /// pass. EntriesOffset is added on top of both.
        /// </summary>
        protected Vector2 EntriesStartPosition;
        protected Vector2 EntriesOffset;
        protected float EntriesBottomMargin = 15f;
        protected IReadOnlyList<MenuEntry> MenuEntries => _menuEntries;
        public int MenuEntriesCount => MenuEntries.Count;

        /// <summary>
        /// The extra gap per entry is the part of 1.25 × height above the height itself: a 40-pixel
        /// entry gets 10 pixels.
        /// </summary>
        protected static float GetLineSpacing(MenuEntry menuEntry) => menuEntry.GetHeight() * (LineSpacingFactor - 1f);

        protected int SelectedEntry
        {
            get { return _selectedEntry; }
            set { _selectedEntry = value; }
        }

        public MenuAlignment Alignment { get; protected set; }

        public float TransitionXOffset { get; private set; }

        protected MenuScreen() : this("")
        {
        }

        protected MenuScreen(string menuTitle)
        {
            _menuTitle = menuTitle.ToUpper();
            TransitionOnTime = TimeSpan.FromSeconds(0.5);
            TransitionOffTime = TimeSpan.FromSeconds(0.5);

            // Entry layout.
            EntriesStartPosition.Y = 160f;
            Alignment = MenuAlignment.Centre;
        }

        public override void LoadContent()
        {
            base.LoadContent();

            // Sets a baseline so the first HandleInput does not treat the cursor's current
            // position as movement.
            _lastMousePosition = ScreenManager.GetMousePosition();
        }

        public override void HandleInput(MenuInputState input)
        {
            if (!ScreenManager.Game.IsActive)
                return;

            // If the current selected entry is controlling input, pass input to it and don't do anything else.
            if (_menuEntries[_selectedEntry].IsControllingInput)
            {
                _menuEntries[_selectedEntry].HandleInput(input);
                return;
            }

            // If we've not got a locked input id, or the actions handler
            // has elected to prefer mouse control, then look out for mouse
            // activity first.
            if (!ControllingPlayer.HasValue ||
                GetActionHandler().HasMenuMouseControl)
            {
                var mousePosition = ScreenManager.GetMousePosition();

                if (mousePosition != _lastMousePosition || InputHandler.WasLeftButtonPressed())
                {
                    // Select an entry (if any) under the mouse.
                    var hoverOverSomething = false;

                    // The first selectable entry whose screen rectangle contains the cursor wins;
                    // entries that cannot be selected are never picked, even when under the
                    // cursor.
                    foreach (var me in _menuEntries.Where(me => me.CanBeSelected))
                    {
                        if (me.GetScreenRectangle().Contains(mousePosition))
                        {
                            hoverOverSomething = true;
                            _selectedEntry = _menuEntries.IndexOf(me);
                            break;
                        }
                    }

                    _lastMousePosition = mousePosition;

                    if (hoverOverSomething && InputHandler.WasLeftButtonPressed())
                    {
                        // A click passes (PlayerIndex)(-1) instead of a pad index. The return
                        // keeps this frame's keyboard or pad input from also being handled.
                        OnSelectEntry(_selectedEntry, (PlayerIndex)(-1));

                        return;
                    }
                }
            }

            // Move to the previous menu entry?
            if (input.IsMenuUp(ControllingPlayer))
            {
                NavigateToPreviousEnabledEntry();
            }

            // Move to the next menu entry?
            if (input.IsMenuDown(ControllingPlayer))
            {
                NavigateToNextEnabledEntry();
            }

            // Check for selection
            if (input.IsMenuSelect(ControllingPlayer, out var playerIndex))
            {
                // Select takes priority over cancel; the entry receives the input only when
                // neither fires.
                OnSelectEntry(_selectedEntry, playerIndex);
            }
            else if (input.IsMenuCancel(ControllingPlayer, out playerIndex))
            {
                // Check for cancel which when pressed takes us back to the last screen.
                OnCancel(playerIndex);
            }
            else
            {
                // Let the menu entry handle any extended input.
                _menuEntries[_selectedEntry].HandleInput(input);
            }
        }

        /// <summary>
        /// Wraps from the first entry to the last and steps past entries that cannot be selected.
        /// At least one selectable entry is needed, or the loop never ends.
        /// </summary>
        private void NavigateToPreviousEnabledEntry()
        {
            do
            {
                _selectedEntry--;

                if (_selectedEntry < 0)
                    _selectedEntry = _menuEntries.Count - 1;
            } while (!MenuEntries[_selectedEntry].CanBeSelected);
        }

        private void NavigateToNextEnabledEntry()
        {
            do
            {
                _selectedEntry++;

                if (_selectedEntry >= _menuEntries.Count)
                    _selectedEntry = 0;
            } while (!MenuEntries[_selectedEntry].CanBeSelected);
        }

        private void OnSelectEntry(int entryIndex, PlayerIndex playerIndex)
        {
            Logger.Instance.Debug($"{GetType().Name}.OnSelectEntry: {_menuEntries[entryIndex].Text} (#{entryIndex})");

            if (_menuEntries[entryIndex].HasSelectSound)
            {
                ScreenManager.MenuSoundPlayer.PlayIfNotJustPlayed(ContentProvider.MenuSelectSound, 0.55f, 0f, 0f);
            }

            _menuEntries[entryIndex].OnSelectEntry(playerIndex);
        }

        /// <summary>
        /// The default cancel closes this screen; subclasses may override it.
        /// </summary>
        protected virtual void OnCancel(PlayerIndex playerIndex)
        {
            Logger.Instance.Debug(GetType().Name + ".OnCancel");
            ExitScreen();
        }

        /// <summary>
        /// Event-handler form, so cancelling can be subscribed to a PlayerIndexEventArgs event; it
        /// defers to the virtual overload.
        /// </summary>
        protected void OnCancel(object sender, PlayerIndexEventArgs e)
        {
            OnCancel(e.PlayerIndex);
        }

        /// <summary>
        /// Stacks visible entries that have no fixed position downwards from
        /// EntriesStartPosition.Y. A new column starts at a ColumnBreakMenuEntry, or when a
        /// non-spacer entry's centre would pass the bottom margin. During the first pass Position.X
        /// holds the column number; the second pass turns it into pixels.
        /// </summary>
        private void UpdateMenuEntryLocations()
        {
            // Find bounding box.
            var viewport = ScreenManager.GraphicsDevice.Viewport;

            var menuEntries = _menuEntries.Where(me => !me.HasFixedPosition && me.Visible).ToList();

            // Maintain maximum menu height
            var currentY = EntriesStartPosition.Y;
            var currentColumn = 0;

            foreach (var menuEntry in menuEntries)
            {
                if ((!(menuEntry is SpacerMenuEntry) &&
                    currentY + menuEntry.GetHeight() / 2 > viewport.Height - EntriesBottomMargin) ||
                    menuEntry is ColumnBreakMenuEntry)
                {
                    currentY = EntriesStartPosition.Y;
                    currentColumn++;
                }

                // Half the spacing goes above and half below each entry, and the top half is
                // skipped for the first entry in a column. Entries 40 high starting at 160 get
                // centres at 180 and 230, and the next entry starts at 255.
                var lineSpacing = GetLineSpacing(menuEntry) * 0.5f;

                if (currentY > EntriesStartPosition.Y)
                {
                    currentY += lineSpacing;
                }

                var height = menuEntry.GetHeight() * 0.5f;
                currentY += height;

                // Position.Y is the entry's vertical centre.
                menuEntry.Position = new Vector2(currentColumn, currentY + EntriesOffset.Y);

                currentY += height + lineSpacing;
            }

            float x;

            switch (Alignment)
            {
                case MenuAlignment.Left:
                    // Left alignment sits 32 px inside a 4:3 area centred in the viewport: a
                    // 1920×1080 viewport gives (1920 - 1440) / 2 + 32 = 272. Narrower viewports
                    // fall back to 32.
                    x = 32 + Math.Max((viewport.Width - viewport.Height * 4 / 3) / 2, 0);
                    break;

                default:
                    // Otherwise columns share the width with one spare slot: a single column sits
                    // at width / 2, and two columns sit at width / 3 and 2 × width / 3 (integer
                    // division).
                    x = viewport.Width / (currentColumn + 2);
                    break;
            }

            EntriesStartPosition.X = x;
            // Scales with the square of TransitionPosition. It is negative, up to 256 px, while
            // transitioning on, and positive, up to 512 px, in any other state.
            TransitionXOffset = MyMath.Sqr(TransitionPosition) * (ScreenState == ScreenState.TransitionOn ? -256f : 512f);
            x += TransitionXOffset;
            var columnWidth = viewport.Width / (currentColumn + 2);

            foreach (var menuEntry in menuEntries)
            {
                menuEntry.Position.X = x + menuEntry.Position.X * columnWidth + EntriesOffset.X;
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // Moves the selection off an entry that has become unselectable since the last frame.
            if (!_menuEntries[_selectedEntry].CanBeSelected)
            {
                NavigateToNextEnabledEntry();
            }

            // Update each nested MenuEntry object.
            for (var i = 0; i < _menuEntries.Count; i++)
            {
                // No entry counts as selected while this screen is inactive.
                var isSelected = IsActive && (i == _selectedEntry);

                _menuEntries[i].Update(isSelected, gameTime);
            }

            if (_selectedEntry != _lastSelectedEntry)
            {
                _menuEntries[_selectedEntry].OnFocus();
                _lastSelectedEntry = _selectedEntry;

                // The hover sound is skipped on the first frame, so opening the menu stays silent.
                if (!_hasJustOpened && _menuEntries[_selectedEntry].HasHoverSound)
                {
                    ScreenManager.MenuSoundPlayer.PlayIfNotJustPlayed(ContentProvider.MenuHoverSound, 0.16f, 0f, 0f);
                }
            }

            _hasJustOpened = false;
        }

        protected override void Render(GameTime gameTime)
        {
            var spriteBatch = ScreenManager.SpriteBatch;
            spriteBatch.Begin();

            DrawEntries(gameTime);
            // The title is drawn after the entries, so it lies above any that overlap it.
            DrawTitle(spriteBatch);

            // Display prompts at the bottom of the screen.
            if (ControllingPlayer.HasValue)
            {
                var actionHandler = GetActionHandler();

                _stringBuilder
                    .Clear()
                    .Append(actionHandler.GetActionOriginShortName(ActionInputType.MenuSelect, true))
                    .Append(" Select   ")
                    .Append(actionHandler.GetActionOriginShortName(ActionInputType.MenuCancel, true))
                    .Append(" Back");

                var font = ScreenManager.Font;
                var viewport = ScreenManager.GraphicsDevice.Viewport;
                // Measured at the same 0.75 scale used for drawing, so the prompt ends
                // ScreenMargin from the right and bottom edges.
                var textSize = font.MeasureString(_stringBuilder) * 0.75f;

                spriteBatch.DrawStringWithBlackOutlineAndShadow(
                    font,
                    _stringBuilder,
                    new Vector2(viewport.Width - ScreenMargin - textSize.X, viewport.Height - ScreenMargin - (textSize.Y)),
                    MenuConstants.InactiveEntryColor*TransitionAlpha,
                    scale: 0.75f,
                    outlineDepth: 2f);
            }

            spriteBatch.End();
        }

        private void DrawEntries(GameTime gameTime)
        {
            // The layout is recomputed on every draw, so transition offsets and visibility changes
            // apply immediately.
            UpdateMenuEntryLocations();

            for (var i = 0; i < _menuEntries.Count; i++)
            {
                var menuEntry = _menuEntries[i];
                var isSelected = IsActive && (i == _selectedEntry);

                menuEntry.Draw(isSelected, gameTime);
            }
        }

        private void DrawTitle(SpriteBatch spriteBatch)
        {
            var graphics = ScreenManager.GraphicsDevice;
            var titlePosition = new Vector2(graphics.Viewport.Width / 2f, 80);

            var transitionOffset = (float)Math.Pow(TransitionPosition, 2);
            // The title rises by up to 100 px, scaled by the square of TransitionPosition.
            titlePosition.Y -= transitionOffset * 100;
            var titleFont = ContentProvider.LargeTitleFont;
            var titleOrigin = titleFont.MeasureString(_menuTitle) / 2;
            // Shifting the origin by the fractional offset of the top-left corner places the
            // title's top-left on whole pixels.
            titleOrigin += GetOriginOffsetForClampedPosition(titlePosition - titleOrigin);

            spriteBatch.DrawStringWithBlackOutlineAndShadow(
                titleFont,
                _menuTitle,
                new Vector2(titlePosition.X, titlePosition.Y),
                MenuConstants.TitleColor * TransitionAlpha,
                scale: 1,
                origin: titleOrigin,
                outlineDepth: 3f
                );
        }

        /// <summary>
        /// Returns each axis's distance from its nearest whole value (Convert.ToInt32 rounds half
        /// to even): 100.7 gives -0.3. Adding this to a draw origin moves the top-left onto a whole
        /// pixel.
        /// </summary>
        public static Vector2 GetOriginOffsetForClampedPosition(Vector2 topLeftPosition)
        {
            return new Vector2(
                topLeftPosition.X - Convert.ToInt32(topLeftPosition.X),
                topLeftPosition.Y - Convert.ToInt32(topLeftPosition.Y)
                );
        }

        public void AddMenuEntry(MenuEntry menuEntry)
        {
            menuEntry.SetMenuScreen(this);
            _menuEntries.Add(menuEntry);
        }

        /// <summary>
        /// Keeps the same entry selected: inserting at or before the selected index pushes the
        /// selection down by one.
        /// </summary>
        public void InsertMenuEntry(int index, MenuEntry menuEntry)
        {
            menuEntry.SetMenuScreen(this);
            _menuEntries.Insert(index, menuEntry);

            if (_selectedEntry >= index)
                _selectedEntry++;
        }

        /// <summary>
        /// Removing an earlier entry keeps the same entry selected. Removing the selected entry
        /// leaves the index pointing at the next entry, or clamps it to the new last entry.
        /// Removing the only entry leaves -1.
        /// </summary>
        public void RemoveMenuEntry(int index)
        {
            _menuEntries.RemoveAt(index);

            if (_selectedEntry > index)
                _selectedEntry--;

            if (_selectedEntry >= MenuEntries.Count)
                _selectedEntry = MenuEntries.Count - 1;
        }

        /// <summary>
        /// Does nothing when the entry is not in the list.
        /// </summary>
        public void RemoveMenuEntry(MenuEntry menuEntry)
        {
            var index = _menuEntries.IndexOf(menuEntry);

            if (index >= 0)
                RemoveMenuEntry(index);
        }

        /// <summary>
        /// Places the entry block so that it ends ScreenMargin above the bottom of the scaled
        /// render target.
        /// </summary>
        protected void AlignEntriesToBottom()
        {
            EntriesStartPosition.Y = ScreenManager.ScaledRenderTarget.Height // float-int precision error not an issue
                - GetEntriesHeight() - ScreenMargin;
        }

        /// <summary>
        /// Each visible entry contributes 1.25 × its height, minus half a spacing at the top and
        /// bottom, where layout adds no gap. Two 40-pixel entries give 100 - 5 - 5 = 90. First and
        /// Last need at least one visible entry.
        /// </summary>
        protected float GetEntriesHeight()
        {
            return MenuEntries.Where(me => me.Visible).Sum(me => me.GetHeight() * LineSpacingFactor) -
                   GetLineSpacing(MenuEntries.First(me => me.Visible)) * 0.5f -
                   GetLineSpacing(MenuEntries.Last(me => me.Visible)) * 0.5f;
        }
    }
}
