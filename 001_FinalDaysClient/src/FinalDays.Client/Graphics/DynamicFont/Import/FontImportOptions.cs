/*
 * Carries the font settings DynamicFont hands to the GDI+ importer: family name, optional file
 * name, point size, style, baseline offset, side bearing and outline and kerning flags.
 */
using System.Drawing;

namespace FinalDays.Client.Graphics.DynamicFont.Import
{
    public class FontImportOptions
    {
        public string FontName { get; set; }
        public string FileName { get; set; }
        public float Size { get; set; }
        public float DefaultRightSideBearing { get; set; }
        public bool UseKerning { get; set; }
        public FontStyle Style { get; set; }
        public bool HasOutline { get; set; }
        public int BaselineOffset { get; set; }

        public FontImportOptions(string familyName, string fileName, float size, int baselineOffset, FontStyle style = FontStyle.Regular)
        {
            FontName = familyName;
            FileName = fileName;
            Size = size;
            BaselineOffset = baselineOffset;
            Style = style;
            // Kerning stays on unless the caller clears UseKerning after construction.
            UseKerning = true;
        }
    }
}
