/*
 * Lays child cells out left to right with a fixed gap, all top-aligned at the same Y, with the
 * size fixed at construction.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    internal class ColumnsView : ICellView
    {
        public ICollection<ICellView> Cells { get; }

        public Vector2 Size { get; }

        private int CellSpacing { get; }

        public ColumnsView(ICollection<ICellView> cells, int spacing = 0)
        {
            Cells = cells;

            CellSpacing = spacing;

            Vector2 size = Vector2.Zero;

            foreach (ICellView cell in Cells)
            {
                size.X += cell.Size.X;
                size.Y = Math.Max(size.Y, cell.Size.Y);
            }

            // Gaps go only between cells: widths 50, 60 and 70 with spacing 10 give 180 + 2 × 10 =
            // 200, and the height is that of the tallest cell.
            size.X += (Cells.Count - 1) * CellSpacing;

            Size = size;
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1)
        {
            foreach (ICellView cell in Cells)
            {
                cell.Draw(spriteBatch, position, alpha);

                // position is a copied struct, so advancing X here does not move the caller's
                // vector.
                position.X += cell.Size.X + CellSpacing;
            }
        }
    }
}
