/*
 * An invisible column line whose height and line spacing both equal the given value. Its zero
 * width never widens a TextColumnView, which adds a 5-pixel one under each header.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    internal class SpacerLine : ILine
    {
        public Vector2 Size { get; }
        public int LineSpacing { get; }

        public SpacerLine(int lineSpacing)
        {
            LineSpacing = lineSpacing;

            Size = new Vector2(0, LineSpacing);
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1, float scale = 1)
        {
        }
    }
}
