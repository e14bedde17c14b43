/*
 * A single outlined text line for TextColumnView. Colour defaults to white, font to MediumFont and
 * outline to black. Size comes from measuring the text, LineSpacing comes from the font, and the
 * column advances by LineSpacing. Draw truncates the position to whole pixels and multiplies both
 * text and outline colour by alpha so they fade together. It is virtual so HeaderLine can override
 * it.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Common.Extensions;

namespace FinalDays.Client.Services.Table
{
    internal class TextLine : ILine
    {
        protected readonly string Text;
        protected readonly Color Color;
        protected readonly Color OutlineColor;
        protected readonly SpriteFont Font;

        public Vector2 Size { get; }
        public int LineSpacing { get; }

        public TextLine(string text, Color? color = null, SpriteFont font = null, Color? outlineColor = null)
        {
            Text = text;

            Color = color ?? Color.White;

            Font = font ?? ContentProvider.MediumFont;

            OutlineColor = outlineColor ?? Color.Black;

            Size = Font.MeasureString(Text);
            LineSpacing = Font.LineSpacing;
        }

        public virtual void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1, float scale = 1)
        {
            position.X = (int)position.X;
            position.Y = (int)position.Y;

            spriteBatch.DrawStringWithOutline(Font, Text, position, Color * alpha, scale: scale, outlineColor: OutlineColor * alpha);
        }
    }
}
