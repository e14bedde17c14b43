/*
 * Shows a scrollable changelog read from a text file and word-wrapped to fit a panel above a
 * single Back entry. LoadContent reads and wraps the file into _textLines, then sizes the panel
 * from the render target and the entries' start position. Update changes a scroll position from
 * mouse drags, the right thumbstick or the scroll wheel. Render clamps that position, draws only
 * the rows that can appear and clips them to the panel with a scissor rectangle. The scroll
 * position is kept at twice pixel resolution and halved when drawn.
 */
using System.Text;
using System.Linq;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System.IO;
using System.Collections.Generic;
using FinalDays.Client.Extensions.XnaFramework;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Input;
using MenuEntry = FinalDays.Client.Services.ScreenManagement.Menus.MenuEntry;

namespace FinalDays.Client.Models.Screens
{
    internal class ChangelogScreen : MenuScreen
    {
        /// <summary>
        /// Path relative to the content root; backslashes are turned into forward slashes before
        /// the file is opened.
        /// </summary>
        const string ChangelogFile = @"..\Changelog.txt";

        private List<string> _textLines;
        private readonly StringBuilder _tempLine = new StringBuilder();
        private readonly StringBuilder _line = new StringBuilder();

        /// <summary>
        /// Scroll offset in half-pixel units: Render divides it by two to get the pixel offset, and
        /// drag input is doubled to match.
        /// </summary>
        private int _position;
        private bool _isDragging;
        private Rectangle _creditsRectangle;

        public ChangelogScreen() : base("Changelog")
        {

        }

        public override void LoadContent()
        {
            base.LoadContent();

            RenderTarget2D scaledRenderTarget = ScreenManager.ScaledRenderTarget;

            // Panel width is the 4:3 width for the target's height, capped at the full width, less
            // 20. For example, a 1920x1080 target gives min(1440, 1920) - 20 = 1420, and text may
            // use 1400 of that.
            int width = System.Math.Min(scaledRenderTarget.Height * 4 / 3, scaledRenderTarget.Width) - 20;
            int maxLineWidth = width - 20;

            _textLines = new List<string>();
            using (var sr = new StreamReader(Path.Combine(ScreenManager.Game.Content.RootDirectory, ChangelogFile.Replace('\\', '/'))))
            {
                var line = sr.ReadLine();
                while (line != null)
                {
                    AddWrappedLine(ContentProvider.SmallFontWithOutline, line, maxLineWidth);
                    line = sr.ReadLine();
                }
            }
            _textLines.RemoveRange(0, 3);   // Remove version, date, and starting blank line.

            var backButton = new MenuEntry("Back");
            backButton.Selected += OnCancel;
            AddMenuEntry(backButton);

            // Entries are aligned before the panel is sized, because the panel's height runs from
            // y = 120 down to 15 pixels above EntriesStartPosition.
            AlignEntriesToBottom();

            _creditsRectangle = new Rectangle((scaledRenderTarget.Width - width) / 2, 120, width, (int)EntriesStartPosition.Y - 120 - 15);
        }

        /// <summary>
        /// Adds one file line to _textLines as one or more rows no wider than maxLineWidth. Blank
        /// or whitespace-only lines become empty rows, and lines that fit are kept whole. Longer
        /// lines are split at spaces, and continuation rows keep the original indentation, or three
        /// more columns for a "- " bullet.
        /// </summary>
        private void AddWrappedLine(SpriteFont font, string text, float maxLineWidth)
        {
            text = text.TrimEnd();

            if (string.IsNullOrEmpty(text))
            {
                _textLines.Add("");
                return;
            }
            if (font.MeasureString(text).X <= maxLineWidth)
            {
                _textLines.Add(text);
                return;
            }

            int leadingSpaces = 0;
            while (leadingSpaces < text.Length && text[leadingSpaces] == ' ')
                leadingSpaces++;

            // For example, "  - item" has two leading spaces, so its continuation rows get five.
            if (text.Substring(leadingSpaces, 2) == "- ")
                leadingSpaces += 3;

            string indentString = new string(' ', leadingSpaces);

            // Leading spaces split into empty words, and joining them back with single spaces
            // below keeps the first row's indentation.
            var words = text.Split(' ');
            // _tempLine holds the candidate row used for measuring and _line holds the words
            // accepted so far; both restart together on each new row.
            _tempLine.Clear().Append(words[0]);
            _line.Clear().Append(words[0]);

            for (int i = 1; i < words.Length; i++)
            {
                var word = words[i];

                _tempLine.Append(" ", word);
                if (font.MeasureString(_tempLine).X <= maxLineWidth) // If the next word fits on the line, add it.
                {
                    _line.Append(" ", word);
                }
                else // Else go to the next line.
                {
                    // A word wider than the limit still gets a row of its own, because a fresh row
                    // always starts with it unmeasured.
                    _textLines.Add(_line.ToString());

                    _line.Clear().Append(indentString, word);
                    _tempLine.Clear().Append(indentString, word);
                }
            }

            if (_line.Length > 0)
            {
                _textLines.Add(_line.ToString());
            }
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Passes false for coveredByOtherScreen, so the base update treats this screen as
            // uncovered.
            base.Update(gameTime, otherScreenHasFocus, false);

            if (InputHandler.WasLeftButtonPressed())
            {
                // A drag starts only when the press lands inside the panel.
                _isDragging = _creditsRectangle.Contains(ScreenManager.GetMousePosition());
            }
            else if (_isDragging)
            {
                if (InputHandler.IsLeftButtonDown())
                    _position -= System.Convert.ToInt32(InputHandler.MousePositionDelta.Y * 2 / ScreenManager.RenderTargetScale);
                else
                    _isDragging = false;
            }

            if (!_isDragging)
            {
                // The first thumbstick reporting up or down moves 32 units (16 pixels) and
                // returns, so the scroll wheel is ignored that frame.
                foreach (var thumbstickDirections in InputHandler.ThumbstickButtonsStates)
                {
                    if (thumbstickDirections.IsButtonDown(Buttons.RightThumbstickUp))
                    {
                        _position -= 32;
                        return;
                    }
                    else if (thumbstickDirections.IsButtonDown(Buttons.RightThumbstickDown))
                    {
                        _position += 32;
                        return;
                    }
                }

                if (InputHandler.RelativeScrollWheelValue != 0)
                {
                    _position += InputHandler.RelativeScrollWheelValue;
                }
            }
        }

        protected override void Render(GameTime gameTime)
        {
            base.Render(gameTime);

            var graphics = ScreenManager.GraphicsDevice;
            var spriteBatch = ScreenManager.SpriteBatch;

            const int STARTING_OFFSET = 120;
            const int TEXT_PADDING = 10;
            const int EXTRA_LINES = 2;   // 1 at the top, 1 at the bottom

            int creditsHeight = _creditsRectangle.Height;
            var font = ContentProvider.SmallFontWithOutline;
            var lineHeight = font.LineSpacing;
            // Largest offset in half-pixel units: full text height plus top and bottom padding,
            // minus the panel height, doubled. For example, 100 rows of 20 pixels in a 600-pixel
            // panel give (20 + 2000 - 600) * 2 = 2840, and the clamp allows up to 2839.
            int maximumOffset = (TEXT_PADDING * 2 + _textLines.Count * lineHeight - creditsHeight) * 2;
            _position = MathHelper.Clamp(_position, 0, maximumOffset - 1);

            int y = TEXT_PADDING - _position / 2;
            // Skips rows wholly above the panel. With _position 400 and rows of 20 pixels, y is 10
            // - 200 = -190, so 9 rows are skipped and y becomes -10.
            int hiddenLineCount = y > -lineHeight ? 0 : -y / lineHeight;
            y += hiddenLineCount * lineHeight;

            // The panel height in rows, plus a spare row at each edge for rows that are partly
            // visible.
            int visibleLines = creditsHeight / lineHeight + EXTRA_LINES;

            spriteBatch.Begin();
            spriteBatch.Draw(ContentProvider.BlankTexture, _creditsRectangle, Color.Black * (0.5f * TransitionAlpha));
            spriteBatch.End();

            // Clips the text to the panel, so rows at the edges are cut off partway.
            graphics.ScissorRectangle = _creditsRectangle;
            spriteBatch.Begin(blendState: BlendState.AlphaBlend, rasterizerState: RasterizerStateExt.ScissorTestEnabled);

            // Moves into screen space; 120 matches the panel's top set in LoadContent.
            y += STARTING_OFFSET;
            foreach (var text in _textLines.Skip(hiddenLineCount).Take(visibleLines))
            {
                var textColor = text.Length >= 2 && text[0] == 'v' ? Color.Gold : Color.White;    // Check if it's a version (starts with 'v')
                spriteBatch.DrawStringWithShadow(font, text, new Vector2(_creditsRectangle.Left + TEXT_PADDING, y), textColor * TransitionAlpha);

                y += lineHeight;
            }

            spriteBatch.End();
        }
    }
}
