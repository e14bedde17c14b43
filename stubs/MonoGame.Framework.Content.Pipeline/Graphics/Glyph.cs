// Replacement for part of MonoGame.Framework.Content.Pipeline, written for Final Days from the game's calls:
// one font glyph as DynamicFont and its importer handle it: the character, the bitmap holding its pixels
// and where in that bitmap they are (Subrect), where to draw them from the pen position (XOffset, YOffset),
// how far the pen moves (XAdvance) and its A/B/C widths for kerning.

namespace Microsoft.Xna.Framework.Content.Pipeline.Graphics
{
    public class Glyph
    {
        public Glyph(char character, BitmapContent bitmap, Rectangle? subrect = null)
        {
            Character = character;
            Bitmap = bitmap;
            Subrect = subrect ?? (bitmap == null ? Rectangle.Empty : new Rectangle(0, 0, bitmap.Width, bitmap.Height));
        }

        public char Character { get; }

        // The bitmap holding the pixels; null for a glyph known only by its place in an existing font texture.
        public BitmapContent Bitmap { get; set; }

        // The glyph's pixels within Bitmap (after packing: within the packed texture).
        public Rectangle Subrect { get; set; }

        // Where the top left of Subrect is drawn, relative to the pen position and the top of the line.
        public float XOffset { get; set; }

        public float YOffset { get; set; }

        // How far the pen moves on after this glyph.
        public float XAdvance { get; set; }

        // Left bearing (A), inked width (B) and right bearing (C).
        public ABCFloat CharacterWidths { get; set; }

        public int Width => Subrect.Width;
    }

    // The A/B/C widths of a glyph: space before the ink, the ink's width, and space after it.
    public struct ABCFloat
    {
        public float A;
        public float B;
        public float C;

        public ABCFloat(float a, float b, float c)
        {
            A = a;
            B = b;
            C = c;
        }
    }
}
