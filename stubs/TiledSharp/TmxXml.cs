// Replacement for TiledSharp, written for Final Days from the game's calls: helpers that read typed
// attributes from the Tiled XML (numbers in the invariant culture, booleans written as 0/1).
using System;
using System.Globalization;
using System.Xml.Linq;

namespace TiledSharp
{
    internal static class TmxXml
    {
        public static string String(XElement element, string name, string fallback = null)
        {
            return (string)element.Attribute(name) ?? fallback;
        }

        public static int Int(XElement element, string name, int fallback = 0)
        {
            string text = (string)element.Attribute(name);
            if (text == null)
                return fallback;
            return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        public static double Double(XElement element, string name, double fallback = 0)
        {
            string text = (string)element.Attribute(name);
            if (text == null)
                return fallback;
            return double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
        }

        /// <summary>Tiled writes flags such as visible="0"; "true"/"false" are accepted too.</summary>
        public static bool Bool(XElement element, string name, bool fallback)
        {
            string text = (string)element.Attribute(name);
            if (text == null)
                return fallback;
            text = text.Trim();
            if (text == "1" || text.Equals("true", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text == "0" || text.Equals("false", StringComparison.OrdinalIgnoreCase))
                return false;
            throw new FormatException("Attribute '" + name + "' is not a boolean: " + text);
        }
    }
}
