// Replacement for TiledSharp, written for Final Days from the game's calls: a colour attribute
// such as the map's backgroundcolor ("#RRGGBB" or "#AARRGGBB", '#' optional).
using System;
using System.Globalization;

namespace TiledSharp
{
    public class TmxColor
    {
        public int R { get; }
        public int G { get; }
        public int B { get; }
        public int A { get; }

        public TmxColor(int r, int g, int b, int a = 255)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        internal static TmxColor Parse(string text)
        {
            string hex = text.Trim().TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8)
                throw new FormatException("Colour is not #RRGGBB or #AARRGGBB: " + text);

            uint value = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            int alpha = hex.Length == 8 ? (int)(value >> 24 & 0xff) : 255;
            return new TmxColor((int)(value >> 16 & 0xff), (int)(value >> 8 & 0xff), (int)(value & 0xff), alpha);
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "#{0:x2}{1:x2}{2:x2}{3:x2}", A, R, G, B);
        }
    }
}
