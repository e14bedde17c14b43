// Replacement for part of MonoGame.Framework.Content.Pipeline, written for Final Days from the game's calls:
// packs new glyphs into a font texture that may already hold glyphs. Glyphs already in the texture keep
// their places; each new glyph goes to the highest spot, then the leftmost, where it fits to the right of
// everything beside it. The texture grows: wider for a glyph wider than it, or when it would get more than
// twice as tall as wide; else taller; to powers of two or square when asked. Returns a new bitmap holding the
// old texture and the new glyphs' pixels, points each new glyph's Subrect at its place there, and adds the
// new glyphs to the list of existing ones.

using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Xna.Framework.Content.Pipeline.Graphics
{
    public static class GlyphPacker
    {
        // Blank pixels kept right of and below each glyph so that filtering does not bleed between glyphs.
        private const int Padding = 1;

        public static BitmapContent ArrangeGlyphs(Glyph[] sourceGlyphs, bool requirePOT, bool requireSquare,
            BitmapContent existingBitmap, List<Glyph> existingGlyphs)
        {
            if (sourceGlyphs == null)
            {
                throw new ArgumentNullException(nameof(sourceGlyphs));
            }

            var occupied = new List<Rectangle>();
            if (existingGlyphs != null)
            {
                foreach (Glyph glyph in existingGlyphs)
                {
                    Rectangle r = glyph.Subrect;
                    if (r.Width > 0 && r.Height > 0)
                    {
                        occupied.Add(new Rectangle(r.X, r.Y, r.Width + Padding, r.Height + Padding));
                    }
                }
            }

            List<Glyph> toPlace = sourceGlyphs
                .Where(g => g.Bitmap != null && g.Subrect.Width > 0 && g.Subrect.Height > 0)
                .OrderByDescending(g => g.Subrect.Height)
                .ThenByDescending(g => g.Subrect.Width)
                .ToList();

            int width = ChooseWidth(existingBitmap, toPlace, requirePOT);
            int height = existingBitmap?.Height ?? 0;

            // A texture that would grow more than twice as tall as it is wide is widened instead.
            Dictionary<Glyph, Point> places;
            int packedHeight;
            while (true)
            {
                places = Place(toPlace, occupied, width, out packedHeight);
                if (packedHeight <= Math.Max(height, 2 * width))
                {
                    break;
                }
                width *= 2;
            }
            height = Math.Max(height, packedHeight);

            if (requirePOT)
            {
                height = NextPowerOfTwo(height);
            }
            if (requireSquare)
            {
                width = height = Math.Max(width, height);
            }
            width = Math.Max(width, 1);
            height = Math.Max(height, 1);

            BitmapContent template = existingBitmap ?? toPlace.FirstOrDefault()?.Bitmap;
            BitmapContent packed = template != null
                ? template.CreateBlank(width, height)
                : new PixelBitmapContent<Color>(width, height);

            if (existingBitmap != null)
            {
                var whole = new Rectangle(0, 0, existingBitmap.Width, existingBitmap.Height);
                BitmapContent.Copy(existingBitmap, whole, packed, whole);
            }

            foreach (Glyph glyph in sourceGlyphs)
            {
                if (places.TryGetValue(glyph, out Point at))
                {
                    var target = new Rectangle(at.X, at.Y, glyph.Subrect.Width, glyph.Subrect.Height);
                    BitmapContent.Copy(glyph.Bitmap, glyph.Subrect, packed, target);
                    glyph.Subrect = target;
                }
                else
                {
                    glyph.Subrect = Rectangle.Empty;
                }

                glyph.Bitmap = packed;
                existingGlyphs?.Add(glyph);
            }

            return packed;
        }

        // Places each glyph (with padding) among the occupied space; gives the height the placed pixels reach.
        private static Dictionary<Glyph, Point> Place(List<Glyph> glyphs, List<Rectangle> alreadyOccupied, int width,
            out int height)
        {
            var occupied = new List<Rectangle>(alreadyOccupied);
            var places = new Dictionary<Glyph, Point>();
            height = 0;

            foreach (Glyph glyph in glyphs)
            {
                var size = new Point(glyph.Subrect.Width + Padding, glyph.Subrect.Height + Padding);
                Point at = FindPlace(occupied, size, width);
                occupied.Add(new Rectangle(at.X, at.Y, size.X, size.Y));
                places[glyph] = at;
                height = Math.Max(height, at.Y + glyph.Subrect.Height);
            }

            return places;
        }

        // Keeps the existing texture's width unless a glyph is wider; a first texture is about square.
        private static int ChooseWidth(BitmapContent existingBitmap, List<Glyph> glyphs, bool requirePOT)
        {
            int widest = glyphs.Count == 0 ? 1 : glyphs.Max(g => g.Subrect.Width + Padding);
            int width;

            if (existingBitmap != null)
            {
                width = Math.Max(existingBitmap.Width, widest);
            }
            else
            {
                long area = glyphs.Sum(g => (long) (g.Subrect.Width + Padding) * (g.Subrect.Height + Padding));
                width = Math.Max(widest, (int) Math.Ceiling(Math.Sqrt(area)));
            }

            return requirePOT ? NextPowerOfTwo(width) : width;
        }

        // The top-most, then left-most, spot at the right of all occupied space in the rows the glyph spans.
        // Below everything a glyph always fits at the left edge, so a spot is always found.
        private static Point FindPlace(List<Rectangle> occupied, Point size, int width)
        {
            IEnumerable<int> rows = occupied.Select(r => r.Bottom).Prepend(0).Distinct().OrderBy(y => y);

            foreach (int y in rows)
            {
                int x = 0;
                foreach (Rectangle r in occupied)
                {
                    if (r.Top < y + size.Y && r.Bottom > y && r.Right > x)
                    {
                        x = r.Right;
                    }
                }

                if (x + size.X <= width)
                {
                    return new Point(x, y);
                }
            }

            throw new InvalidOperationException("No place found for a glyph; this should not happen.");
        }

        private static int NextPowerOfTwo(int value)
        {
            int result = 1;
            while (result < value)
            {
                result <<= 1;
            }
            return result;
        }
    }
}
