/*
 * A single string cell measured once at construction with its font, white by default. Drawing
 * truncates the position to whole pixels and uses the black outline and shadow helper, with alpha
 * scaling the text colour.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FinalDays.Common.Extensions;

namespace FinalDays.Client.Services.Table
{
    internal class TextCellView : ICellView
    {
        private readonly string _text;
        private readonly SpriteFont _font;
        private readonly Color _color;

        public Vector2 Size { get; }

        public TextCellView(string text, SpriteFont font, Color? color = null)
        {
            _text = text;
            _font = font;

            _color = color ?? Color.White;

            Size = _font.MeasureString(_text);
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1)
        {
            position.X = (int)position.X;
            position.Y = (int)position.Y;

            spriteBatch.DrawStringWithBlackOutlineAndShadow(_font, _text, position, _color * alpha);
        }
    }
}
