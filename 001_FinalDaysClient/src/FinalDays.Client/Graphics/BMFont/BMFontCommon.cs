using System.Xml.Serialization;

namespace FinalDays.Client.Graphics.BMFont
{
    [System.Serializable]
    public class BMFontCommon
    {
        [XmlAttribute("lineHeight")]
        public int LineHeight { get; set; }
    }
}
