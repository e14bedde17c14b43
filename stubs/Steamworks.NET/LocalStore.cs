// Replacement for Steamworks.NET, written for Final Days from the game's calls: the local offline user and the
// file under the user's local app data folder that keeps their stats, achievements and leaderboards.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Steamworks
{
    /// <summary>The one user the stand-in knows: the person at this computer, offline.</summary>
    internal static class LocalUser
    {
        /// <summary>A fixed id in the individual-account range.</summary>
        public static readonly CSteamID SteamId = new CSteamID(76561197960265729UL);

        public static string PersonaName
        {
            get
            {
                string name = Environment.UserName;
                return string.IsNullOrWhiteSpace(name) ? "Player" : name;
            }
        }
    }

    /// <summary>What survives a restart.</summary>
    internal sealed class SavedUserData
    {
        public Dictionary<string, int> IntStats { get; set; } = new Dictionary<string, int>();
        public Dictionary<string, float> FloatStats { get; set; } = new Dictionary<string, float>();
        /// <summary>Unlocked achievements, each with its unlock time (Unix seconds).</summary>
        public Dictionary<string, long> Achievements { get; set; } = new Dictionary<string, long>();
        /// <summary>In creation order: a leaderboard's handle is its position + 1.</summary>
        public List<SavedLeaderboard> Leaderboards { get; set; } = new List<SavedLeaderboard>();
    }

    internal sealed class SavedLeaderboard
    {
        public string Name { get; set; }
        public ELeaderboardSortMethod SortMethod { get; set; }
        public ELeaderboardDisplayType DisplayType { get; set; }
        public List<SavedLeaderboardEntry> Entries { get; set; } = new List<SavedLeaderboardEntry>();
    }

    internal sealed class SavedLeaderboardEntry
    {
        public ulong SteamId { get; set; }
        public int Score { get; set; }
        public int[] Details { get; set; } = Array.Empty<int>();
    }

    /// <summary>Reads and writes SavedUserData as JSON.</summary>
    internal static class LocalStore
    {
        const string FolderName = "FinalDaysSteamStandIn";
        const string FileName = "userdata.json";

        /// <summary>Lets a run keep its data elsewhere (a test, a second profile).</summary>
        const string FolderOverrideVariable = "FINALDAYS_STEAM_STANDIN_DIR";

        static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        public static string FilePath
        {
            get
            {
                string folder = Environment.GetEnvironmentVariable(FolderOverrideVariable);
                if(string.IsNullOrEmpty(folder))
                {
                    string appData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if(string.IsNullOrEmpty(appData))
                        appData = AppContext.BaseDirectory;
                    folder = Path.Combine(appData, FolderName);
                }
                return Path.Combine(folder, FileName);
            }
        }

        /// <summary>The saved data, or empty data when there is no readable file.</summary>
        public static SavedUserData Load()
        {
            try
            {
                string path = FilePath;
                if(File.Exists(path))
                {
                    SavedUserData data = JsonSerializer.Deserialize<SavedUserData>(File.ReadAllText(path), JsonOptions);
                    if(data != null)
                        return Normalise(data);
                }
            }
            catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                // An unreadable file counts as no file; it is overwritten on the next save.
            }
            return new SavedUserData();
        }

        /// <summary>Writes the data through a temporary file, so that a crash never leaves half a file.</summary>
        public static bool Save(SavedUserData data)
        {
            try
            {
                string path = FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string temp = path + ".tmp";
                File.WriteAllText(temp, JsonSerializer.Serialize(data, JsonOptions));
                File.Move(temp, path, overwrite: true);
                return true;
            }
            catch(Exception ex) when(ex is IOException || ex is UnauthorizedAccessException)
            {
                return false;
            }
        }

        static SavedUserData Normalise(SavedUserData data)
        {
            data.IntStats ??= new Dictionary<string, int>();
            data.FloatStats ??= new Dictionary<string, float>();
            data.Achievements ??= new Dictionary<string, long>();
            data.Leaderboards ??= new List<SavedLeaderboard>();
            data.Leaderboards.RemoveAll(board => board == null || string.IsNullOrEmpty(board.Name));
            foreach(SavedLeaderboard board in data.Leaderboards)
            {
                board.Entries ??= new List<SavedLeaderboardEntry>();
                board.Entries.RemoveAll(entry => entry == null);
                foreach(SavedLeaderboardEntry entry in board.Entries)
                    entry.Details ??= Array.Empty<int>();
            }
            return data;
        }
    }
}
