/*
 * Maps a kerning element's first, second and amount XML attributes onto integer properties for
 * XmlSerializer.
 */
using System.Xml.Serialization;

namespace FinalDays.Client.Graphics.BMFont
{
    [System.Serializable]
    public class BMFontKerning
    {
        [XmlAttribute("first")]
        public int First { get; set; }

        [XmlAttribute("second")]
        public int Second { get; set; }

        [XmlAttribute("amount")]
        public int Amount { get; set; }
    }
}
