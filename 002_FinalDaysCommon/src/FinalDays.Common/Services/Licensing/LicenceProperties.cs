using System;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using System.Xml.Serialization;

namespace FinalDays.Common.Services.Licensing
{
    [XmlRootAttribute("licenceProperties")]
    public class LicenceProperties
    {
        private const string LicenceDateFormat = "yyyy-MM-dd";
        private const string LicenceDateTimeFormat = "o";

        /// <summary>
        /// Gives new licences a timestamp. XmlSerializer sets properties after construction, so a
        /// deserialized file overwrites it.
        /// </summary>
        public LicenceProperties()
        {
            CreationTimestamp = DateTime.Now;
        }

        [XmlElement("name")]
        public string Name { get; set; }
        [XmlElement("userName")]
        public string UserName { get; set; }

        /// <summary>
        /// The string is the stored form, so the signed bytes match the XML text exactly. Parsing
        /// throws if it is not yyyy-MM-dd.
        /// </summary>
        [XmlIgnore]
        public DateTime ExpiryDate
        {
            get { return DateTime.ParseExact(ExpiryDateString, LicenceDateFormat, CultureInfo.InvariantCulture); }
            set { ExpiryDateString = value.ToString(LicenceDateFormat); }
        }
        [XmlElement("expiryDate")]
        public string ExpiryDateString { get; set; }

        /// <summary>
        /// The round-trip "o" format keeps the full precision and kind, so reparsing gives the same
        /// instant.
        /// </summary>
        [XmlIgnore]
        public DateTime CreationTimestamp
        {
            get { return DateTime.ParseExact(CreationTimestampString, LicenceDateTimeFormat, CultureInfo.InvariantCulture); }
            set { CreationTimestampString = value.ToString(LicenceDateTimeFormat); }
        }
        [XmlElement("creationTimestamp")]
        public string CreationTimestampString { get; set; }

        [XmlElement("doesAcceptDemoClients")]
        [DefaultValue(false)]
        public bool DoesAcceptDemoClients { get; set; }

        // NOTE: This needs to be different if attributes in the above properties are added/changed.
        /// <summary>
        /// Gets the properties in a fixed order. This is done for veriftying the signature.
        /// </summary>
        public byte[] ToMarshalledBytes()
        {
            // Order, field set and the ';' separator form the signed format; changing any of them
            // breaks every existing signature. Null fields join as empty strings.
            string[] values =
            {
                Name,
                UserName,
                ExpiryDateString,
                CreationTimestampString,
            };
            // UTF-16 little-endian; the signing side must encode the same way.
            return Encoding.Unicode.GetBytes(string.Join(";", values));
        }
    }
}
