using System.Xml.Serialization;

namespace FinalDays.Common.Services.ProgressRepository
{
    /// <summary>
    /// The best level reached in one mission on one difficulty.
    /// </summary>
    public class LevelProgressEntry
    {
        [XmlAttribute("missionId")]
        public string MissionId { get; set; }

        [XmlAttribute("difficulty")]
        public int Difficulty { get; set; }

        [XmlAttribute("progress")]
        public int Progress { get; set; }
    }
}
