using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Graphics
{
    /// <summary>
    ///     The parts of a sprite font kept in memory (no GPU texture), from which a DynamicFont grows.
    /// </summary>
    public class RawSpriteFont
    {
        /// <summary>
        ///     The glyph texture, premultiplied RGBA.
        /// </summary>
        public RawTexture Texture { get; set; }

        /// <summary>
        ///     The characters, sorted.
        /// </summary>
        public List<char> Characters { get; set; }

        public List<Rectangle> GlyphBounds { get; set; }

        public List<Rectangle> Cropping { get; set; }

        public List<Vector3> Kerning { get; set; }

        public int LineSpacing { get; set; }

        public float Spacing { get; set; }

        public char? DefaultCharacter { get; set; }
    }
}
