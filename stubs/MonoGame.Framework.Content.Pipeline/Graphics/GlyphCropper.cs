// Replacement for part of MonoGame.Framework.Content.Pipeline, written for Final Days from the game's calls:
// trims the blank (fully transparent) columns and rows around a glyph's pixels, moving its draw offsets so
// the glyph still lands on the same spot.

namespace Microsoft.Xna.Framework.Content.Pipeline.Graphics
{
    public static class GlyphCropper
    {
        public static void Crop(Glyph glyph)
        {
            BitmapContent bitmap = glyph.Bitmap;
            Rectangle area = glyph.Subrect;
            if (bitmap == null || area.Width <= 0 || area.Height <= 0)
            {
                return;
            }

            int left = area.Right, right = area.Left - 1, top = area.Bottom, bottom = area.Top - 1;

            for (int y = area.Top; y < area.Bottom; y++)
            {
                for (int x = area.Left; x < area.Right; x++)
                {
                    if (bitmap.IsBlank(x, y))
                    {
                        continue;
                    }

                    if (x < left) left = x;
                    if (x > right) right = x;
                    if (y < top) top = y;
                    if (y > bottom) bottom = y;
                }
            }

            if (right < left)
            {
                // Nothing inked (a space): keep the width, which may stand for the advance, and one row.
                glyph.Subrect = new Rectangle(area.X, area.Y, area.Width, 1);
                return;
            }

            glyph.XOffset += left - area.Left;
            glyph.YOffset += top - area.Top;
            glyph.Subrect = new Rectangle(left, top, right - left + 1, bottom - top + 1);
        }
    }
}
