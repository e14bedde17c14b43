/*
 * Stacks cells top to bottom with no spacing, each at the same left X. The size is fixed at
 * construction: width of the widest cell and height the sum of all cell heights, so cells added to
 * the collection later are not measured. Draw is virtual so CentredRowsView can change the
 * horizontal placement.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    internal class RowsView : ICellView
    {
        public ICollection<ICellView> Cells { get; }

        public Vector2 Size { get; }

        public RowsView(ICollection<ICellView> cells)
        {
            Cells = cells;

            Vector2 size = Vector2.Zero;

            foreach (ICellView cell in Cells)
            {
                size.X = Math.Max(size.X, cell.Size.X);
                size.Y += cell.Size.Y;
            }

            Size = size;
        }

        public virtual void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1)
        {
            foreach (ICellView cell in Cells)
            {
                cell.Draw(spriteBatch, position, alpha);

                position.Y += cell.Size.Y;
            }
        }
    }
}
