using System.Collections.Generic;
using System.Xml.Serialization;

namespace FinalDays.Client.Graphics.BMFont
{
    /// <summary>
    ///     An AngelCode BMFont descriptor in its XML form.
    /// </summary>
    [System.Serializable]
    [XmlRoot("font")]
    public class BMFontFile
    {
        [XmlElement("common")]
        public BMFontCommon Common { get; set; }

        [XmlArray("pages")]
        [XmlArrayItem("page")]
        public List<BMFontPage> Pages { get; set; }

        [XmlArray("chars")]
        [XmlArrayItem("char")]
        public List<BMFontChar> Chars { get; set; }

        [XmlArray("kernings")]
        [XmlArrayItem("kerning")]
        public List<BMFontKerning> Kernings { get; set; }
    }
}
