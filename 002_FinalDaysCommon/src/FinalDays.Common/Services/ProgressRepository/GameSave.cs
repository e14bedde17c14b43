using System.Collections.Generic;
using System.Xml.Serialization;

namespace FinalDays.Common.Services.ProgressRepository
{
    /// <summary>
    /// The contents of the save file, as written by <see cref="GameSaveHelper"/>.
    /// </summary>
    [XmlRoot("finalDaysSave")]
    public class GameSave
    {
        [XmlElement("persistentOptions")]
        public PersistentOptions PersistentOptions { get; set; } = new PersistentOptions();

        [XmlArray("difficultyUnlocks")]
        [XmlArrayItem("unlock")]
        public List<UnlockEntry> DifficultyUnlocks { get; set; } = new List<UnlockEntry>();

        [XmlArray("modeUnlocks")]
        [XmlArrayItem("unlock")]
        public List<UnlockEntry> ModeUnlocks { get; set; } = new List<UnlockEntry>();

        [XmlArray("mapUnlocks")]
        [XmlArrayItem("unlock")]
        public List<UnlockEntry> MapUnlocks { get; set; } = new List<UnlockEntry>();

        [XmlArray("levelProgress")]
        [XmlArrayItem("level")]
        public List<LevelProgressEntry> LevelProgress { get; set; } = new List<LevelProgressEntry>();
    }
}
