using System.Xml.Serialization;

namespace FinalDays.Client.Graphics.BMFont
{
    [System.Serializable]
    public class BMFontInfo
    {
        [XmlAttribute("face")]
        public string Face { get; set; }

        [XmlAttribute("size")]
        public int Size { get; set; }

        [XmlAttribute("bold")]
        public int Bold { get; set; }

        [XmlAttribute("italic")]
        public int Italic { get; set; }

        [XmlAttribute("outline")]
        public int Outline { get; set; }
    }
}
