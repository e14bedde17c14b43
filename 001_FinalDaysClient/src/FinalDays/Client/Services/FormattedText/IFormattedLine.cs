/*
 * A drawable formatted text line that reports its size and line spacing, and draws at a position
 * with an alpha that defaults to 1.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.FormattedText
{
    interface IFormattedLine
    {
        Vector2 Size { get; }
        int LineSpacing { get; }

        void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1f);
    }
}
