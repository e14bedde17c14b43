/*
 * Draws a translucent table panel with a heading, columns of text lines side by side and an
 * optional footer. Each column grows its Size as lines are added: the width of its widest line and
 * the sum of all line spacings. The table uses those sizes to work out its bounds and to centre
 * the panel, or to pin it near the top. Lines share one interface that gives a size, a spacing and
 * a draw call, so headers, plain text and blank spacers stack the same way.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Collections.Generic;
using System.Linq;

namespace FinalDays.Client.Services.FormattedText
{
    class FormattedTextTable
    {
        /// <summary>
        /// Both colours are multiplied again by the alpha passed to Draw, so the whole table can
        /// fade.
        /// </summary>
        private static readonly Color BackgroundColor = Color.Black * 0.5f;
        private static readonly Color HighlightColor = new Color(255, 255, 80) * 0.4f;

        private readonly string _heading;
        private readonly FormattedTextColumn[] _columns;
        private readonly string _footer;

        /// <summary>
        /// Draw reads _columns[0], so at least one column is required.
        /// </summary>
        public FormattedTextTable(string heading, FormattedTextColumn[] columns, string footer = null)
        {
            _heading = heading;
            _columns = columns;
            _footer = footer;
        }

        /// <summary>
        /// highlightRow indexes the first column's lines, including any header and spacer lines; -1
        /// draws no highlight.
        /// </summary>
        public void Draw(SpriteBatch spriteBatch, GraphicsDevice graphicsDevice, float alpha = 1f, int highlightRow = -1, 
            bool isTopAligned = true)
        {
            SpriteFont headingFont = ContentProvider.MediumTitleFont;
            // The extra 8 pixels leave a gap between the heading and the columns.
            Vector2 heading = headingFont.MeasureString(_heading) + new Vector2(0, 8);
            SpriteFont footerFont = ContentProvider.LargeFont;
            Vector2 footer = Vector2.Zero;
            if (!string.IsNullOrEmpty(_footer))
            {
                footer = footerFont.MeasureString(_footer);
            }
            // Column widths plus 20 pixels between neighbours; columns 100 and 150 wide give 270.
            float formattedTextTableX =
                _columns.Sum(c => c.Size.X) // columns
                + (20 * (_columns.Length - 1)); // padding between
            // Height counts only the first column, so every column is expected to be no taller
            // than it.
            Vector2 innerBounds = new Vector2(
                MyMath.Max(heading.X, formattedTextTableX, footer.X),
                heading.Y + _columns[0].Size.Y + 12 + footer.Y);
            // Adds a 10 pixel margin on each side.
            Vector2 bounds = new Vector2(innerBounds.X + 20, innerBounds.Y + 20);
            Vector2 position = new Vector2(MathF.Floor((graphicsDevice.Viewport.Width - bounds.X) / 2), MathF.Floor((graphicsDevice.Viewport.Height - bounds.Y) / 2));
            // Pins the panel at y 66 only if that still leaves at least 66 pixels below it. With a
            // 720 pixel viewport, a 500 pixel panel moves up to 66, while a 600 pixel panel stays
            // centred at 60.
            if (isTopAligned && graphicsDevice.Viewport.Height - bounds.Y - 66 >= 66)
            {
                position.Y = 66;
            }

            // Table background
            spriteBatch.Draw(ContentProvider.BlankTexture, new Rectangle((int)position.X, (int)position.Y, (int)bounds.X, (int)bounds.Y), 
                BackgroundColor * alpha);
            // Potentially draw highlight
            float startX = MathF.Floor(position.X + ((bounds.X - formattedTextTableX) / 2));
            float startY = position.Y + 10;
            if (highlightRow >= 0)
            {
                // The box is 2 pixels wider on each side and sits one heading height below the
                // title, offset by the sum of the earlier lines' spacing.
                Vector2 boxPosition = new Vector2(startX - 2, startY + _columns[0].GetLinePosition(highlightRow) + heading.Y);
                Vector2 boxSize = new Vector2(formattedTextTableX + 4, _columns[0].GetLineSize(highlightRow).Y);
                spriteBatch.Draw(ContentProvider.BlankTexture, new Rectangle((int) boxPosition.X, (int) boxPosition.Y, (int) boxSize.X, (int) boxSize.Y), HighlightColor * alpha);
            }
            // Table title
            spriteBatch.DrawStringWithOutlineAndShadow(headingFont, _heading, new Vector2((int)(position.X + ((bounds.X - heading.X) / 2)), (int)startY), Color.White * alpha);
            startY += heading.Y;
            
            // Draw columns
            foreach(FormattedTextColumn column in _columns)
            {
                column.Draw(spriteBatch, new Vector2((int) startX, (int) startY), alpha);
                // Uses the same 20 pixel gap as the width calculation, which keeps the block
                // centred.
                startX += column.Size.X + 20;
            }

            // Draw footer
            if (!string.IsNullOrEmpty(_footer))
            {
                // The gap matches the 12 pixels reserved in innerBounds.
                startY += _columns[0].Size.Y + 12;
                spriteBatch.DrawStringWithOutlineAndShadow(footerFont, _footer, new Vector2((int)(position.X + ((bounds.X - footer.X) / 2)), (int)startY), Color.White * alpha);
            }
        }
    }

    class FormattedTextColumn
    {
        private readonly ColumnAlignment _alignment;
        private readonly List<IFormattedLine> _lines;
        public Vector2 Size { get; private set; }

        /// <summary>
        /// With a header, the column begins with two lines (header and a 5 pixel spacer), so data
        /// rows start at index 2.
        /// </summary>
        public FormattedTextColumn(string headerText = null, ColumnAlignment alignment = ColumnAlignment.Left, Color? headerColor = null)
        {
            _alignment = alignment;
            _lines = new List<IFormattedLine>();
            if (headerText != null)
            {
                AddLine(new HeaderLine(headerText, headerColor ?? Color.SlateGray));
                AddLine(new SpacerLine(5));
            }
        }

        public void AddLine(string text, Color? color = null, SpriteFont font = null)
        {
            AddLine(new FormattedTextLine(text, color, font));
        }

        public void AddLine(IFormattedLine line)
        {
            _lines.Add(line);
            // Height grows by LineSpacing, not by the measured text height, matching how Draw
            // advances.
            Size = new Vector2(Math.Max(line.Size.X, Size.X), Size.Y + line.LineSpacing);
        }

        /// <summary>
        /// Sum of the spacing of all lines before index; index 0 gives 0.
        /// </summary>
        public float GetLinePosition(int index)
        {
            float linePosition = 0;
            for (int i = 0; i < index; i++)
            {
                linePosition += _lines[i].LineSpacing;
            }
            return linePosition;
        }

        public Vector2 GetLineSize(int index)
        {
            return _lines[index].Size;
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1f)
        {
            foreach (IFormattedLine line in _lines)
            {
                // Right alignment moves each line by the column width minus its own width.
                Vector2 linePosition = _alignment == ColumnAlignment.Left ? position : new Vector2(position.X + Size.X - line.Size.X, position.Y);
                line.Draw(spriteBatch, linePosition, alpha);
                position.Y += line.LineSpacing;
            }
        }
    }
	
    /// <summary>
    /// Defaults to white text in MediumFont; Size re-measures the text on every access.
    /// </summary>
    class FormattedTextLine : IFormattedLine
    {
        protected readonly string Text;
        protected readonly Color Color;
        protected readonly SpriteFont Font;

        public Vector2 Size => Font.MeasureString(Text);
        public int LineSpacing => Font.LineSpacing;

        public FormattedTextLine(string text, Color? color = null, SpriteFont font = null)
        {
            Text = text;
            Color = color ?? Color.White;
            Font = font ?? ContentProvider.MediumFont;
        }

        public virtual void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1f)
        {
            spriteBatch.DrawStringWithOutline(Font, Text, position, Color * alpha);
        }
    }

    /// <summary>
    /// Same measurement as a plain line, but drawn with a shadow as well.
    /// </summary>
    class HeaderLine : FormattedTextLine
    {
        public HeaderLine(string text, Color? color = null, SpriteFont font = null) : base(text, color, font) { }

        public override void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1f)
        {
            spriteBatch.DrawStringWithOutlineAndShadow(Font, Text, position, Color * alpha);
        }
    }

    /// <summary>
    /// Takes up vertical space only: zero width and a height equal to its spacing.
    /// </summary>
    class SpacerLine : IFormattedLine
    {
        public Vector2 Size => new Vector2(0, LineSpacing);
        public int LineSpacing { get; }

        public SpacerLine(int lineSpacing)
        {
            LineSpacing = lineSpacing;
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1f)
        {
            // spacer line does not actually draw anything
        }
    }
}
