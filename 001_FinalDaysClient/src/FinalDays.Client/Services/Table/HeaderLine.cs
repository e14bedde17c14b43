/*
 * A TextLine drawn with DrawStringWithBlackOutlineAndShadow instead of the plain outline call, so
 * its OutlineColor is not used. The position is truncated to whole pixels first, and scale is
 * passed through.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Common.Extensions;

namespace FinalDays.Client.Services.Table
{
    internal class HeaderLine : TextLine
    {
        public HeaderLine(string text, Color? color = null, SpriteFont font = null) : base(text, color, font)
        {
        }

        public override void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1, float scale = 1)
        {
            position.X = (int)position.X;
            position.Y = (int)position.Y;

            spriteBatch.DrawStringWithBlackOutlineAndShadow(Font, Text, position, Color * alpha, scale: scale);
        }
    }
}
