/*
 * An invisible cell with a given height and zero width, so it adds a vertical gap to a RowsView
 * without widening it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    internal class SpacerCellView : ICellView
    {
        public Vector2 Size { get; }

        public SpacerCellView(float height)
        {
            Size = new Vector2(0, height);
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1)
        {
        }
    }
}
