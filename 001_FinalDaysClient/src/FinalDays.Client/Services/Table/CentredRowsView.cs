/*
 * Stacks cells vertically like RowsView but centres each one horizontally within the widest cell.
 * In a 200-wide view, a 120-wide cell starts 40 pixels in. Offsets may be fractional, and rounding
 * is left to the cells.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    internal class CentredRowsView : RowsView
    {
        public CentredRowsView(ICollection<ICellView> cells) : base(cells)
        {
        }

        public override void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1)
        {
            float y = position.Y;

            foreach (ICellView cell in Cells)
            {
                float x = position.X + ((Size.X - cell.Size.X) / 2);

                cell.Draw(spriteBatch, new Vector2(x, y), alpha);

                y += cell.Size.Y;
            }
        }
    }
}
