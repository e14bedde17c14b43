using System.IO;
using System.Xml.Serialization;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Packets.Server;

namespace FinalDays.Common.Helpers
{
    public static class MiscHelper
    {
        private const int MaxPlayerNameLength = 20;

        /// <summary>
        /// Reload states run 1 to 4 (one per reload animation step); the ReloadPacket carries them in 2 bits,
        /// so state 4 arrives as 0.
        /// </summary>
        public static ObjectState GetObjectStateFromReloadState(int reloadState)
        {
            return (ObjectState)((int)ObjectState.PlayerReloaded1 + (reloadState + 3) % 4);
        }

        /// <summary>
        /// The reload state (1 to 4) of a PlayerReloaded state.
        /// </summary>
        public static int GetReloadStateFromObjectState(ObjectState state)
        {
            return state - ObjectState.PlayerReloaded1 + 1;
        }

        /// <summary>
        /// A player name as it is shown and sent: without characters the fonts cannot draw, trimmed, at most as long
        /// as the hail message allows.
        /// </summary>
        public static string FilterPlayerName(string name)
        {
            return name.Filter().TrimAndTruncate(MaxPlayerNameLength);
        }

        /// <summary>
        /// The short id of a difficulty used in level and leaderboard ids ("D0" to "D3").
        /// </summary>
        public static string GetDifficultyId(DifficultyType difficulty)
        {
            return "D" + (int)difficulty;
        }

        public static void WriteXml<T>(T value, string filePath)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var stream = File.Create(filePath))
            {
                serializer.Serialize(stream, value);
            }
        }

        public static T ReadXml<T>(string filePath)
        {
            var serializer = new XmlSerializer(typeof(T));
            using (var stream = File.OpenRead(filePath))
            {
                return (T)serializer.Deserialize(stream);
            }
        }
    }
}
