// Writes BMFont fonts (XML .fnt and one page PNG) from a TrueType file, rasterised with the game's own
// GdiPlusFontImporter and packed with GlyphPacker, so that they match the glyphs DynamicFont adds at run time.
// Usage: FontTool <Content folder>

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using FinalDays.Client.Graphics.DynamicFont.Import;
using Microsoft.Xna.Framework.Content.Pipeline.Graphics;
using Color = Microsoft.Xna.Framework.Color;

namespace FinalDays.ContentSource
{
    public static class Program
    {
        // ASCII plus the non-ASCII characters the code writes (», arrows, ∞, ±, µ).
        private static readonly char[] Characters = Enumerable.Range(32, 95).Select(c => (char)c)
            .Concat("»←↑→↓∞±µ").ToArray();

        public static void Main(string[] args)
        {
            string fonts = Path.Combine(args.Length > 0 ? args[0] : "../../Content", "Fonts");
            Write(fonts, "DebugFont", new FontImportOptions("DejaVu Sans Mono Bold", "SourceSansPro-Semibold", 12, 15));
            Write(fonts, "SmallFont", new FontImportOptions("Source Sans Pro Semibold", "SourceSansPro-Semibold", 10.5f, 13));
            Write(fonts, "SmallFontWithOutline",
                new FontImportOptions("Source Sans Pro Semibold", "SourceSansPro-Semibold", 10.5f, 13) { HasOutline = true });
        }

        private static void Write(string folder, string name, FontImportOptions options)
        {
            var importer = new GdiPlusFontImporter(options, Path.Combine(folder, options.FileName + ".ttf"));
            Glyph[] glyphs = importer.Import(Characters);
            foreach (Glyph glyph in glyphs)
            {
                GlyphCropper.Crop(glyph);
            }
            var metrics = glyphs.ToDictionary(g => g.Character, g => (g.XOffset, g.YOffset, g.CharacterWidths));
            var page = (PixelBitmapContent<Color>)GlyphPacker.ArrangeGlyphs(glyphs, true, false, null, new List<Glyph>());

            int lineHeight = (int)Math.Ceiling(options.Size * 96 / 72 * 1.25f);
            var xml = new StringBuilder();
            xml.AppendLine("<?xml version=\"1.0\"?>");
            xml.AppendLine("<font>");
            xml.AppendLine($"  <info face=\"{options.FontName}\" size=\"{(int)Math.Round(options.Size * 96 / 72)}\" bold=\"1\" italic=\"0\" outline=\"{(options.HasOutline ? 1 : 0)}\"/>");
            xml.AppendLine($"  <common lineHeight=\"{lineHeight}\" base=\"{options.BaselineOffset}\" scaleW=\"{page.Width}\" scaleH=\"{page.Height}\" pages=\"1\"/>");
            xml.AppendLine($"  <pages>\n    <page id=\"0\" file=\"{name}_0.png\"/>\n  </pages>");
            xml.AppendLine($"  <chars count=\"{glyphs.Length}\">");
            foreach (Glyph glyph in glyphs.OrderBy(g => g.Character))
            {
                var (xOffset, yOffset, widths) = metrics[glyph.Character];
                int left = (int)(widths.A + xOffset);
                int top = (int)yOffset - importer.YOffsetMin;
                int advance = (int)Math.Round(widths.A + widths.B + widths.C);
                var r = glyph.Subrect;
                xml.AppendLine($"    <char id=\"{(int)glyph.Character}\" x=\"{r.X}\" y=\"{r.Y}\" width=\"{r.Width}\" height=\"{r.Height}\" xoffset=\"{left}\" yoffset=\"{top}\" xadvance=\"{advance}\" page=\"0\" chnl=\"15\"/>");
            }
            xml.AppendLine("  </chars>");
            xml.AppendLine("</font>");
            File.WriteAllText(Path.Combine(folder, name + ".fnt"), xml.ToString().Replace("\r\n", "\n"));
            WritePng(Path.Combine(folder, name + "_0.png"), page);
            importer.Dispose();
        }

        // Writes straight (not premultiplied) RGBA; the game premultiplies when it reads the page.
        private static void WritePng(string path, PixelBitmapContent<Color> bitmap)
        {
            var raw = new MemoryStream();
            for (int y = 0; y < bitmap.Height; y++)
            {
                raw.WriteByte(0);
                for (int x = 0; x < bitmap.Width; x++)
                {
                    Color c = bitmap.GetPixel(x, y);
                    raw.WriteByte(Unpremultiply(c.R, c.A));
                    raw.WriteByte(Unpremultiply(c.G, c.A));
                    raw.WriteByte(Unpremultiply(c.B, c.A));
                    raw.WriteByte(c.A);
                }
            }

            var compressed = new MemoryStream();
            using (var zlib = new ZLibStream(compressed, CompressionLevel.SmallestSize, true))
            {
                raw.Position = 0;
                raw.CopyTo(zlib);
            }

            using (var file = new BinaryWriter(File.Create(path)))
            {
                file.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
                var header = new MemoryStream();
                WriteBigEndian(header, bitmap.Width);
                WriteBigEndian(header, bitmap.Height);
                header.Write(new byte[] { 8, 6, 0, 0, 0 });
                WriteChunk(file, "IHDR", header.ToArray());
                WriteChunk(file, "IDAT", compressed.ToArray());
                WriteChunk(file, "IEND", Array.Empty<byte>());
            }
        }

        private static byte Unpremultiply(byte value, byte alpha)
        {
            return alpha == 0 ? (byte)0 : (byte)Math.Min(255, (value * 255 + alpha / 2) / alpha);
        }

        private static void WriteChunk(BinaryWriter file, string type, byte[] data)
        {
            var lengthBytes = new MemoryStream();
            WriteBigEndian(lengthBytes, data.Length);
            file.Write(lengthBytes.ToArray());
            byte[] body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            file.Write(body);
            var crcBytes = new MemoryStream();
            WriteBigEndian(crcBytes, (int)Crc32(body));
            file.Write(crcBytes.ToArray());
        }

        private static void WriteBigEndian(Stream stream, int value)
        {
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
        }

        private static uint Crc32(byte[] data)
        {
            uint crc = 0xFFFFFFFF;
            foreach (byte b in data)
            {
                crc ^= b;
                for (int k = 0; k < 8; k++)
                {
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
                }
            }
            return ~crc;
        }
    }
}
