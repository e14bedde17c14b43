using System.Xml.Serialization;

namespace FinalDays.Common.Services.ProgressRepository
{
    /// <summary>
    /// One saved unlock: a difficulty, mode (both by number) or map (by mission id) and how far it was notified.
    /// </summary>
    public class UnlockEntry
    {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("state")]
        public UnlockNotificationType State { get; set; } = UnlockNotificationType.StillLocked;
    }
}
