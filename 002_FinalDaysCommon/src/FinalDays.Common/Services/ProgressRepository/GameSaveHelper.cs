using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Common.Services.ProgressRepository
{
    /// <summary>
    /// Keeps the player's progress (best level per mission and difficulty, unlock notifications) and the
    /// <see cref="PersistentOptions"/> in one XML file in <see cref="GlobalOptions.SavesFolder"/>.
    /// The file is read on first use; a missing or unreadable file gives the defaults.
    /// </summary>
    public static class GameSaveHelper
    {
        private const string SaveFileName = "FinalDaysSave.xml";

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(GameSave));
        private static readonly XmlSerializerNamespaces NoNamespaces = new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty });
        private static readonly object SyncRoot = new object();

        private static GameSave _save;

        private static string SaveFilePath => Path.Combine(GlobalOptions.SavesFolder, SaveFileName);

        public static PersistentOptions PersistentOptions => LoadedSave.PersistentOptions;

        private static GameSave LoadedSave
        {
            get
            {
                lock (SyncRoot)
                {
                    return _save ??= Load();
                }
            }
        }

        public static UnlockNotificationType GetDifficultyUnlock(DifficultyType difficulty)
        {
            return GetUnlock(LoadedSave.DifficultyUnlocks, ToId((int)difficulty));
        }

        public static void SetDifficultyUnlock(DifficultyType difficulty, UnlockNotificationType notificationType)
        {
            SetUnlock(LoadedSave.DifficultyUnlocks, ToId((int)difficulty), notificationType);
        }

        public static UnlockNotificationType GetModeUnlock(GameModeType mode)
        {
            return GetUnlock(LoadedSave.ModeUnlocks, ToId((int)mode));
        }

        public static void SetModeUnlock(GameModeType mode, UnlockNotificationType notificationType)
        {
            SetUnlock(LoadedSave.ModeUnlocks, ToId((int)mode), notificationType);
        }

        public static UnlockNotificationType GetMapUnlock(MissionDetail mission)
        {
            return GetUnlock(LoadedSave.MapUnlocks, mission.Id);
        }

        public static void SetMapUnlock(MissionDetail mission, UnlockNotificationType notificationType)
        {
            SetUnlock(LoadedSave.MapUnlocks, mission.Id, notificationType);
        }

        public static int GetLevelProgress(string missionId, DifficultyType difficulty)
        {
            var save = LoadedSave;

            lock (SyncRoot)
            {
                return FindLevelProgress(save, missionId, difficulty)?.Progress ?? 0;
            }
        }

        /// <summary>
        /// Records the level reached, keeping the best one, and writes the file when it improves.
        /// </summary>
        public static void SaveLevelProgress(string missionId, DifficultyType difficulty, int progress)
        {
            var save = LoadedSave;

            lock (SyncRoot)
            {
                var entry = FindLevelProgress(save, missionId, difficulty);

                if (entry == null)
                {
                    entry = new LevelProgressEntry { MissionId = missionId, Difficulty = (int)difficulty };
                    save.LevelProgress.Add(entry);
                }
                else if (progress <= entry.Progress)
                {
                    return;
                }

                entry.Progress = progress;
            }

            Save();
        }

        public static void Save()
        {
            var save = LoadedSave;

            lock (SyncRoot)
            {
                string path = SaveFilePath;
                string tempPath = path + ".tmp";

                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));

                    using (var stream = File.Create(tempPath))
                    {
                        Serializer.Serialize(stream, save, NoNamespaces);
                    }

                    File.Move(tempPath, path, true);
                }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                {
                    Logger.Instance?.Error("Error writing save file! " + e.Message);
                }
            }
        }

        private static GameSave Load()
        {
            string path = SaveFilePath;

            if (!File.Exists(path))
            {
                Logger.Instance?.Debug("Save file does not exist");
                return new GameSave();
            }

            try
            {
                using (var stream = File.OpenRead(path))
                {
                    var save = (GameSave)Serializer.Deserialize(stream);
                    save.PersistentOptions ??= new PersistentOptions();
                    Logger.Instance?.Debug("Save file loaded");
                    return save;
                }
            }
            catch (Exception e)
            {
                Logger.Instance?.Error("Error reading save file! " + e.Message);
                return new GameSave();
            }
        }

        private static UnlockNotificationType GetUnlock(List<UnlockEntry> unlocks, string id)
        {
            lock (SyncRoot)
            {
                return unlocks.FirstOrDefault(u => u.Id == id)?.State ?? UnlockNotificationType.StillLocked;
            }
        }

        private static void SetUnlock(List<UnlockEntry> unlocks, string id, UnlockNotificationType notificationType)
        {
            lock (SyncRoot)
            {
                var entry = unlocks.FirstOrDefault(u => u.Id == id);

                if (entry == null)
                {
                    entry = new UnlockEntry { Id = id };
                    unlocks.Add(entry);
                }

                entry.State = notificationType;
            }
        }

        private static LevelProgressEntry FindLevelProgress(GameSave save, string missionId, DifficultyType difficulty)
        {
            return save.LevelProgress.FirstOrDefault(p => p.MissionId == missionId && p.Difficulty == (int)difficulty);
        }

        private static string ToId(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
