/*
 * Places text columns left to right with a fixed 20-pixel gap, all starting at the same top Y.
 * Columns is protected so a subclass can draw behind particular rows.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    internal class TextColumnsCellView : ICellView
    {
        protected readonly TextColumnView[] Columns;

        private const int ColumnGapWidth = 20;

        public Vector2 Size { get; }

        public TextColumnsCellView(TextColumnView[] columns)
        {
            Columns = columns;

            Vector2 size = Vector2.Zero;
            foreach (TextColumnView column in Columns)
            {
                size.X += column.Size.X;
                size.Y = Math.Max(size.Y, column.Size.Y);
            }

            // Widths 100 and 80 give 180 + 20 = 200, and the height is that of the tallest column.
            // The column sizes are read only once, here.
            size.X += (Columns.Length - 1) * ColumnGapWidth;

            Size = size;
        }

        public virtual void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1)
        {
            foreach (TextColumnView column in Columns)
            {
                column.Draw(spriteBatch, position, alpha);

                position.X += column.Size.X + ColumnGapWidth;
            }
        }
    }
}
