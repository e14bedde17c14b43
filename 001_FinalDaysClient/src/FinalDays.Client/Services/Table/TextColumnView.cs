/*
 * A column of text lines, optionally led by a header and a 5-pixel spacer, that tracks its own
 * size as lines are added. Its width is that of the widest line, and its height is the sum of line
 * spacings, not measured text heights.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    internal class TextColumnView
    {
        private readonly ColumnAlignment _alignment;
        private readonly List<ILine> _lines;

        public Vector2 Size { get; private set; }

        public TextColumnView(string headerText = null, ColumnAlignment alignment = ColumnAlignment.Left, Color? headerColor = null)
        {
            _alignment = alignment;

            _lines = new List<ILine>();

            if (headerText != null)
            {
                AddLine(new HeaderLine(headerText, headerColor ?? Color.SlateGray));
                AddLine(new SpacerLine(5));
            }
        }

        public void AddLine(string text, Color? color = null, SpriteFont font = null, Color? outlineColor = null)
        {
            AddLine(new TextLine(text, color, font, outlineColor));
        }

        /// <summary>
        /// Size grows with every call, but TextColumnsCellView reads it once when built, so add all
        /// lines before wrapping the column.
        /// </summary>
        public void AddLine(ILine line)
        {
            _lines.Add(line);

            Size = new Vector2(Math.Max(line.Size.X, Size.X), Size.Y + line.LineSpacing);
        }

        public float GetLinePosition(int index)
        {
            float position = 0;

            for (var i = 0; i < index; i++)
            {
                position += _lines[i].LineSpacing;
            }

            return position;
        }

        public Vector2 GetLineSize(int index)
        {
            return _lines[index].Size;
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1, float scale = 1)
        {
            foreach (ILine line in _lines)
            {
                // Any alignment other than Left right-aligns each line against the column's widest
                // line, scaling that offset by scale.
                Vector2 linePosition = _alignment == ColumnAlignment.Left ? position : new Vector2(position.X + (Size.X - line.Size.X) * scale, position.Y);

                line.Draw(spriteBatch, linePosition, alpha, scale);

                position.Y += line.LineSpacing;
            }
        }
    }
}
