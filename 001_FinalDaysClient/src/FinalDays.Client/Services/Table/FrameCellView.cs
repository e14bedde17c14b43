/*
 * Wraps one cell in a filled background rectangle with equal padding on every side; by default the
 * fill is half-transparent black and the padding is 10 pixels.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    internal class FrameCellView : ICellView
    {
        private readonly ICellView _internalCell;
        private readonly Color _backgroundColor;
        private readonly int _padding;

        public Vector2 Size { get; }

        public FrameCellView(ICellView internalCell, Color? backgroundColor = null, int padding = 10)
        {
            _internalCell = internalCell;

            _backgroundColor = backgroundColor ?? Color.Black * 0.5f;

            _padding = padding;

            // Padding is added on both sides of each axis, so a 100 by 50 cell with padding 10
            // becomes 120 by 70.
            Size = _internalCell.Size + new Vector2(padding * 2, padding * 2);
        }

        public void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1)
        {
            // The background is drawn first so the inner cell renders over it, and its rectangle
            // truncates the position and size to whole pixels.
            spriteBatch.Draw(ContentProvider.BlankTexture, new Rectangle((int)position.X, (int)position.Y, (int)Size.X, (int)Size.Y), _backgroundColor * alpha);

            _internalCell.Draw(spriteBatch, new Vector2(position.X + _padding, position.Y + _padding), alpha);
        }
    }
}
