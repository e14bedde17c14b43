/*
 * Forms the XML root for all stored best scores. WriteToFile and FromFile pass the whole
 * repository to MiscHelper's XML writer and reader, so BestScore's attributes govern each entry's
 * format.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using FinalDays.Common.Helpers;

namespace FinalDays.Client.Services.Score.Repository
{
    [XmlRoot("finalDaysScores")]
    public class ScoreRepository
    {
        [XmlArray("bestScores")]
        public List<BestScore> BestScores { get; set; }

        public ScoreRepository()
        {
            // A new repository starts with an empty list, not null.
            BestScores = new List<BestScore>();
        }

        public void WriteToFile(string filePath)
        {
            MiscHelper.WriteXml(this, filePath);
        }

        public static ScoreRepository FromFile(string filePath)
        {
            return MiscHelper.ReadXml<ScoreRepository>(filePath);
        }
    }
}
