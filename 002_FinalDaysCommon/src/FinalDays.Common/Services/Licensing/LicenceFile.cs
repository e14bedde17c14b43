using System.IO;
using System.Xml.Serialization;

namespace FinalDays.Common.Services.Licensing
{
    /// <summary>
    /// XML envelope pairing the licence properties with a base64 RSA signature over their
    /// marshalled bytes.
    /// </summary>
    [XmlRoot("licenceFile")]
    public class LicenceFile
    {
        [XmlIgnore]
        public const string LicenceFileName = "FinalDaysLicence.xml";

        [XmlElement("licenceProperties")]
        public LicenceProperties LicenceProperties { get; set; }

        [XmlElement("signature")]
        public string Signature { get; set; }

        public string ToXmlString()
        {
            var serializer = new XmlSerializer(typeof(LicenceFile));
            using (var writer = new StringWriter())
            {
                serializer.Serialize(writer, this);
                return writer.ToString();
            }
        }

        /// <summary>
        /// Malformed XML makes Deserialize throw; LicenceLoader catches that and reports a parse
        /// error.
        /// </summary>
        public static LicenceFile FromXmlString(string xmlString)
        {
            var serializer = new XmlSerializer(typeof(LicenceFile));
            using (var stringReader = new StringReader(xmlString))
            {
                return serializer.Deserialize(stringReader) as LicenceFile;
            }
        }

        /// <summary>
        /// The name is relative, so it resolves against the process's current working directory.
        /// </summary>
        public static LicenceFile FromFile()
        {
            return FromFile(LicenceFileName);
        }

        public static LicenceFile FromFile(string filePath)
        {
            return FromXmlString(File.ReadAllText(filePath));
        }
    }
}
