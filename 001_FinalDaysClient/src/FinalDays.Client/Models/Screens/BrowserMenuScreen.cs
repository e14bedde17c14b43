/*
 * Lays out a pageable browser panel of virtual menu entries above a screen's regular menu, split
 * into one or more side-by-side columns. LoadContent inserts the left and right page arrows at the
 * front, records how many fixed entries exist, and sizes the panel from EntriesStartPosition.
 * Subclasses then add browser entries with AddBrowserMenuEntry, which places them ahead of the
 * fixed ones. Each Update recounts the pages, applies left/right input and makes only the current
 * page's active entries visible, each with a screen rectangle. Render draws the panel, the
 * selection highlight, the text columns a subclass builds from the visible entries, and a page
 * counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Client.Services.Table;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// Subclasses must implement GetBrowserColumns. They may override IsBrowserMenuEntryActive to
    /// leave entries out of paging and layout.
    /// </summary>
    internal abstract class BrowserMenuScreen : MenuScreen
    {
        private readonly bool _hasBrowserHeaders;
        private readonly int _columns;
        private int _headerHeight;
        private Rectangle _browserRectangle;
        private int _browserColumnWidth;
        private int _browserLineHeight;
        private int _linesPerPage;
        private int _currentPageIndex;
        private int _totalPages;
        /// <summary>
        /// Holds one list per browser column with every entry added to it, in insertion order.
        /// _visibleEntries holds the subset laid out on the current page and is rebuilt on every
        /// refresh.
        /// </summary>
        private List<VirtualMenuEntry>[] _browserMenuEntries;
        private List<VirtualMenuEntry>[] _visibleEntries;
        
        private const int BrowserColumnGapWidth = 20;
        private readonly MenuEntry _scrollLeftEntry;
        private readonly MenuEntry _scrollRightEntry;
        private Vector2 _pageTextPosition;
        private Vector2 _scrollLeftPosition;
        private Vector2 _scrollRightPosition;

        protected int BrowserTop { get; set; } = 120;
        protected int BrowserLeft { get; set; } = 10;
        protected int BrowserRight { get; set; } = 10;
        protected int BrowserMarginWidth { get; set; } = 10;
        protected int BrowserMarginHeight { get; set; } = 7;
        protected bool IsPageNavAutoHidden { get; set; } = true;
        protected SpriteFont BrowserFont { get; set; } = ContentProvider.MediumFont;
        
        /// <summary>
        /// Counts the non-browser entries: the two arrows plus whatever the subclass added before
        /// LoadContent. Browser entries are always inserted ahead of these.
        /// </summary>
        private int FixedMenuEntries { get; set; }
        protected Rectangle BrowserRectangle => _browserRectangle;

        /// <summary>
        /// With auto-hide on, the arrows and the page counter appear only when there is more than
        /// one page.
        /// </summary>
        private bool IsPageNavVisible => !IsPageNavAutoHidden || _totalPages > 1;

        protected BrowserMenuScreen(string title, bool hasBrowserHeaders = true, int columns = 1) : base(title)
        {
            _hasBrowserHeaders = hasBrowserHeaders;
            _columns = columns;

            // Create browser scroll entries
            _scrollLeftEntry = new MenuEntry("←");
            // The arrows are positioned by UpdateBrowserSize and UpdateScrollEntriesState rather
            // than by the regular menu layout. The empty prefix and suffix add no text around the
            // arrow glyph when it is selected.
            _scrollLeftEntry.HasFixedPosition = true;
            _scrollLeftEntry.SelectedEntryPrefix = "";
            _scrollLeftEntry.SelectedEntrySuffix = "";
            _scrollLeftEntry.Selected += (sender, args) => ScrollMenuEntrySelected(false);

            _scrollRightEntry = new MenuEntry("→");
            _scrollRightEntry.HasFixedPosition = true;
            _scrollRightEntry.SelectedEntryPrefix = "";
            _scrollRightEntry.SelectedEntrySuffix = "";
            _scrollRightEntry.Selected += (sender, args) => ScrollMenuEntrySelected(true);
        }

        public override void LoadContent()
        {
            base.LoadContent();
            
            // Inserting the right arrow and then the left arrow at index 0 leaves the left arrow
            // first and the right arrow second at the front of MenuEntries.
            InsertMenuEntry(0, _scrollRightEntry);
            InsertMenuEntry(0, _scrollLeftEntry);

            // This snapshot is taken after base.LoadContent and after the arrows are inserted, so
            // it must come before any AddBrowserMenuEntry call. Subclasses therefore add their
            // entries after calling this method.
            FixedMenuEntries = MenuEntries.Count;
            _browserMenuEntries = new List<VirtualMenuEntry>[_columns];
            _visibleEntries = new List<VirtualMenuEntry>[_columns];
            for (int i = 0; i < _columns; i++)
            {
                _browserMenuEntries[i] = new List<VirtualMenuEntry>();
                _visibleEntries[i] = new List<VirtualMenuEntry>(_linesPerPage);
            }
            
            // The panel fills the space from BrowserTop down to 15 pixels above the first regular
            // menu entry. FitBrowserToEntries can later shrink it.
            UpdateBrowserSize((int) EntriesStartPosition.Y - 15 - BrowserTop);
        }

        private void UpdateBrowserSize(int height)
        {
            var renderTarget = ScreenManager.ScaledRenderTarget;

            _browserRectangle = new Rectangle(BrowserLeft, BrowserTop, renderTarget.Width - BrowserLeft - BrowserRight, height);
            // The columns share the width after a margin on each side and between each pair. For a
            // width of 1000, a margin of 10 and two columns: (1000 - 30) / 2 = 485.
            _browserColumnWidth = (_browserRectangle.Width - (BrowserMarginWidth * (_columns + 1))) / _columns;
            _browserLineHeight = BrowserFont.LineSpacing;
            _headerHeight = _hasBrowserHeaders ? (_browserLineHeight + 5) : 0;
            // Counts the lines that fit below the optional header inside the vertical margins.
            // With height 400, margin 7, line spacing 30 and a header of 35: (400 - 14 - 35) / 30
            // = 11.
            _linesPerPage = (_browserRectangle.Height - (BrowserMarginHeight * 2) - _headerHeight) / BrowserFont.LineSpacing;
            
            // Update browser buttons
            var scrollRightRectangle = _scrollRightEntry.GetScreenRectangle();
            var rightX = _browserRectangle.Right;
            // With left alignment, half the glyph width is subtracted, otherwise the full width,
            // so the right arrow ends at the panel's right edge. Both arrows and the counter sit
            // half an entry height below the panel.
            var halfWidth = (int) Alignment == (int) MenuAlignment.Left ? (scrollRightRectangle.Width / 2) : scrollRightRectangle.Width;
            _scrollRightPosition = new Vector2(rightX - halfWidth, _browserRectangle.Bottom + (scrollRightRectangle.Height / 2));
            _scrollRightEntry.Position = _scrollRightPosition;
            
            var scrollLeftRectangle = _scrollLeftEntry.GetScreenRectangle();
            rightX -= scrollRightRectangle.Width;
            halfWidth = (int) Alignment == (int) MenuAlignment.Left ? (scrollLeftRectangle.Width / 2) : scrollLeftRectangle.Width;
            // The left arrow sits 140 pixels further left than the right arrow. The page text is
            // centered 70 pixels in, midway between the two.
            _scrollLeftPosition = new Vector2(rightX - 140 - halfWidth, _scrollRightEntry.Position.Y);
            _scrollLeftEntry.Position = _scrollLeftPosition;

            _pageTextPosition = new Vector2(rightX - 70, _scrollRightEntry.Position.Y);
        }

        /// <summary>
        /// Shrinks the panel to fit the tallest column's count of active entries plus the header
        /// and margins, but never taller than the default space. For example, 5 lines of 30 with a
        /// header of 35 and a margin of 7 need 150 + 35 + 14 = 199.
        /// </summary>
        protected void FitBrowserToEntries()
        {
            var maxLinesInColumns = 0;
            for (int i = 0; i < _columns; i++)
            {
                maxLinesInColumns = Math.Max(_browserMenuEntries[i].Count(IsBrowserMenuEntryActive), maxLinesInColumns);
            }

            var requiredHeight = (maxLinesInColumns * BrowserFont.LineSpacing) + _headerHeight + (BrowserMarginHeight * 2);
            var availableHeight = (int) EntriesStartPosition.Y - 15 - BrowserTop;
            if (requiredHeight > availableHeight)
            {
                requiredHeight = availableHeight;
            }

            UpdateBrowserSize(requiredHeight);
        }

        /// <summary>
        /// Wraps past either end. _totalPages comes from the last refresh, and the next Update
        /// clamps the index again.
        /// </summary>
        private void ScrollMenuEntrySelected(bool isRightScroll)
        {
            // Update current browser page
            if (isRightScroll)
            {
                if (_currentPageIndex < _totalPages - 1)
                {
                    _currentPageIndex++;
                }
                else
                {
                    _currentPageIndex = 0;
                }
            }
            else
            {
                if (_currentPageIndex > 0)
                {
                    _currentPageIndex--;
                }
                else
                {
                    _currentPageIndex = _totalPages - 1;
                }
            }

            UpdateScrollEnabledState();
        }

        protected VirtualMenuEntry AddBrowserMenuEntry(object associatedObject, int column = 0)
        {
            var entry = new VirtualMenuEntry
            {
                Tag = associatedObject,
                Visible = false
            };

            // Inserts each browser entry just before the fixed entries, so browser entries keep
            // their added order at indices 0..n-1. With 4 fixed entries, the first goes to index 0
            // and the second to index 1. Entries start hidden until a refresh places them on a
            // page.
            var index = MenuEntries.Count - FixedMenuEntries;
            InsertMenuEntry(index, entry);
            _browserMenuEntries[column].Add(entry);

            return entry;
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Runs before base.Update so this frame's visibility and rectangles are set before the
            // base screen handles the entries. Page input is read only while no other screen has
            // focus.
            RefreshBrowserMenuEntries(!otherScreenHasFocus);
            
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
        }

        private void RefreshBrowserMenuEntries(bool doesScreenHaveFocus)
        {
            // Set number of total pages
            _totalPages = 1;
            for (int i = 0; i < _columns; i++)
            {
                // The page count is the largest over all columns and is at least 1, even when
                // there are no entries. For example, 25 active entries with 11 lines per page give
                // ceil(25 / 11) = 3.
                var numPages = (int) Math.Ceiling(_browserMenuEntries[i].Count(IsBrowserMenuEntryActive) / (double) _linesPerPage);
                if (numPages > _totalPages)
                {
                    _totalPages = numPages;
                }
            }

            if (doesScreenHaveFocus)
            {
                // Refresh current browser page (button input)
                if (ScreenManager.InputState.IsMenuRight(ControllingPlayer))
                {
                    // Unlike the arrow entries, button input does not wrap; the clamp below pins
                    // the index to the first or last page.
                    _currentPageIndex++;
                }

                if (ScreenManager.InputState.IsMenuLeft(ControllingPlayer))
                {
                    _currentPageIndex--;
                }
            }


            // Clamp the current page index and update buttons
            if (_currentPageIndex < 0)
            {
                _currentPageIndex = 0;
            }
            else if (_currentPageIndex >= _totalPages)
            {
                _currentPageIndex = _totalPages - 1;
            }

            UpdateScrollEntriesState();
            
            // With 11 lines per page, page index 1 covers active positions 11 to 21. absoluteIndex
            // counts only active entries, and the loop stops once it passes endIndex.
            var startIndex = _currentPageIndex * _linesPerPage;
            var endIndex = startIndex + _linesPerPage - 1;
            for (int c = 0; c < _columns; c++)
            {
                // Disable entries from previous page
                foreach (var entry in _visibleEntries[c])
                {
                    entry.Visible = false;
                }

                // Clear visible entries
                _visibleEntries[c].Clear();
                
                // X matches the column layout used in Render: each column is offset by the widths
                // and margins of the columns before it. Y starts below the header.
                var positionX = BrowserLeft + (c * _browserColumnWidth) + ((c + 1) * BrowserMarginWidth);
                var positionY = BrowserTop + BrowserMarginHeight + _headerHeight;
                var absoluteIndex = 0;
                foreach (var entry in _browserMenuEntries[c])
                {
                    if (IsBrowserMenuEntryActive(entry))
                    {
                        // Show entry only if in bounds of current page
                        if (absoluteIndex >= startIndex)
                        {
                            // Rectangles are stored without TransitionXOffset; Render adds the
                            // offset when it draws the highlight.
                            entry.ScreenRectangle = new Rectangle(positionX, positionY, _browserColumnWidth, _browserLineHeight);
                            entry.Visible = true;
                            _visibleEntries[c].Add(entry);
                            positionY += _browserLineHeight;
                        }

                        absoluteIndex++;
                        if (absoluteIndex > endIndex)
                        {
                            break;
                        }
                    }
                }
            }
        }

        protected virtual bool IsBrowserMenuEntryActive(VirtualMenuEntry menuEntry)
        {
            return true;
        }

        private void UpdateScrollEnabledState()
        {
            var enableState = _totalPages > 1;
            _scrollLeftEntry.Enabled = enableState;
            _scrollRightEntry.Enabled = enableState;
        }

        private void UpdateScrollEntriesState()
        {
            UpdateScrollEnabledState();
            
            var isVisible = IsPageNavVisible;
            _scrollLeftEntry.Visible = isVisible;
            _scrollRightEntry.Visible = isVisible;
            // The arrows are repositioned on every refresh from their base positions plus the
            // current transition offset, so they slide with the screen.
            _scrollLeftEntry.Position.X = _scrollLeftPosition.X + TransitionXOffset;
            _scrollRightEntry.Position.X = _scrollRightPosition.X + TransitionXOffset;
        }
        
        protected override void Render(GameTime gameTime)
        {
            base.Render(gameTime);

            var spriteBatch = ScreenManager.SpriteBatch;

            // Draw browser
            var browserRectangle = new Rectangle(Convert.ToInt32(_browserRectangle.X + TransitionXOffset), _browserRectangle.Y, _browserRectangle.Width, _browserRectangle.Height);
            
            spriteBatch.Begin();
            spriteBatch.Draw(ContentProvider.BlankTexture, browserRectangle, Color.Black * (0.5f * TransitionAlpha));

            // Highlight selected menu option
            if (MenuEntries[SelectedEntry] is VirtualMenuEntry selectedEntry && selectedEntry.Visible)
            {
                spriteBatch.Draw(ContentProvider.BlankTexture,
                    new Rectangle(selectedEntry.ScreenRectangle.X - 2 + (int) TransitionXOffset,
                        selectedEntry.ScreenRectangle.Y,
                        selectedEntry.ScreenRectangle.Width + 4, selectedEntry.ScreenRectangle.Height),
                    MenuConstants.HighlightColor * (0.4f * TransitionAlpha));
            }

            // Draw columns
            for (int i = 0; i < _columns; i++)
            {
                var columns = GetBrowserColumns(_visibleEntries[i]);
                // Text columns are drawn left to right with a 20-pixel gap between them. If their
                // combined width exceeds the browser column, they are scaled down, but never below
                // half size. For example, 485 available and 600 needed gives a scale of about
                // 0.81.
                var columnsWidth = columns.Sum(c => c.Size.X) + (BrowserColumnGapWidth * (columns.Length - 1));
                var scale = MathHelper.Clamp(_browserColumnWidth / columnsWidth, 0.5f, 1f);
                var x = browserRectangle.X + (i * _browserColumnWidth) + ((i + 1) * BrowserMarginWidth);
                var y = browserRectangle.Y + BrowserMarginHeight;
                foreach (var column in columns)
                {
                    column.Draw(spriteBatch, new Vector2(x, y), TransitionAlpha, scale);
                    x += (int) ((column.Size.X + BrowserColumnGapWidth) * scale);
                }
            }

            // Draw navigation if visible
            if (IsPageNavVisible)
            {
                var font = ContentProvider.MediumFont;
                var pageText = $"PAGE {_currentPageIndex + 1} / {_totalPages}";
                spriteBatch.DrawStringWithBlackOutline(font, pageText, _pageTextPosition + new Vector2(TransitionXOffset, 0), MenuConstants.InactiveEntryColor * TransitionAlpha, 0, font.MeasureString(pageText) / 2);
            }
            
            spriteBatch.End();
        }

        /// <summary>
        /// Builds the text columns to draw for one browser column from the entries visible on the
        /// current page, in display order.
        /// </summary>
        protected abstract TextColumnView[] GetBrowserColumns(List<VirtualMenuEntry> visibleEntries);
    }
}
