using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using StbTrueTypeSharp;

namespace FinalDays.Client.Graphics.DynamicFont.Import
{
    /// <summary>
    ///     Rasterises glyphs of a TrueType font file (with StbTrueTypeSharp, where GDI+ was used on Windows) as white,
    ///     premultiplied glyphs, optionally with a one pixel black outline. Glyph offsets are relative to the baseline,
    ///     which lies <see cref="FontImportOptions.BaselineOffset" /> pixels below the top of the line.
    /// </summary>
    public class GdiPlusFontImporter : IDisposable
    {
        private const float PointsToPixels = 96f / 72f;

        private readonly FontImportOptions _options;
        private readonly StbTrueType.stbtt_fontinfo _font;
        private readonly float _scale;

        /// <summary>
        ///     The vertical offset of the top of the line, relative to the baseline.
        /// </summary>
        public int YOffsetMin { get; }

        public GdiPlusFontImporter(FontImportOptions options, string fontPath)
        {
            _options = options;
            _font = StbTrueType.CreateFont(File.ReadAllBytes(fontPath), 0);
            if (_font == null)
            {
                throw new InvalidDataException("\"" + fontPath + "\" is not a TrueType font.");
            }
            _scale = StbTrueType.stbtt_ScaleForMappingEmToPixels(_font, options.Size * PointsToPixels);
            YOffsetMin = -options.BaselineOffset;
        }

        /// <summary>
        ///     Rasterises the characters the font has; characters it lacks are left out.
        /// </summary>
        public Glyph[] Import(ICollection<char> characters)
        {
            var glyphs = new List<Glyph>(characters.Count);
            lock (_font)
            {
                foreach (char character in characters)
                {
                    if (StbTrueType.stbtt_FindGlyphIndex(_font, character) == 0)
                    {
                        continue;
                    }
                    glyphs.Add(ImportGlyph(character));
                }
            }
            return glyphs.ToArray();
        }

        private unsafe Glyph ImportGlyph(char character)
        {
            int advance, leftSideBearing, x0, y0, x1, y1;
            StbTrueType.stbtt_GetCodepointHMetrics(_font, character, &advance, &leftSideBearing);
            StbTrueType.stbtt_GetCodepointBitmapBox(_font, character, _scale, _scale, &x0, &y0, &x1, &y1);
            int width = Math.Max(x1 - x0, 0);
            int height = Math.Max(y1 - y0, 0);
            float xAdvance = (float)Math.Round(advance * _scale);

            var coverage = new byte[width * height];
            if (width > 0 && height > 0)
            {
                fixed (byte* output = coverage)
                {
                    StbTrueType.stbtt_MakeCodepointBitmap(_font, output, width, height, width, _scale, _scale, character);
                }
            }

            int border = _options.HasOutline ? 1 : 0;
            PixelBitmapContent<Color> bitmap = null;
            if (width > 0 && height > 0)
            {
                bitmap = new PixelBitmapContent<Color>(width + 2 * border, height + 2 * border);
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        float glyphAlpha = Coverage(coverage, width, height, x - border, y - border) / 255f;
                        float outlineAlpha = 0f;
                        for (int dy = -border; dy <= border; dy++)
                        {
                            for (int dx = -border; dx <= border; dx++)
                            {
                                outlineAlpha = Math.Max(outlineAlpha, Coverage(coverage, width, height, x - border + dx, y - border + dy) / 255f);
                            }
                        }
                        float alpha = border > 0 ? glyphAlpha + outlineAlpha * (1f - glyphAlpha) : glyphAlpha;
                        bitmap.SetPixel(x, y, new Color(glyphAlpha, glyphAlpha, glyphAlpha, alpha));
                    }
                }
            }

            float a = x0 - border;
            float b = bitmap?.Width ?? 0;
            float c = xAdvance - a - b + _options.DefaultRightSideBearing;
            return new Glyph(character, bitmap)
            {
                XOffset = 0,
                YOffset = y0 - border,
                XAdvance = xAdvance,
                CharacterWidths = new ABCFloat(a, b, c),
            };
        }

        private static byte Coverage(byte[] coverage, int width, int height, int x, int y)
        {
            if (x < 0 || y < 0 || x >= width || y >= height)
            {
                return 0;
            }
            return coverage[y * width + x];
        }

        public void Dispose()
        {
            _font.Dispose();
        }
    }
}
