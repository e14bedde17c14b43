/*
 * Keeps an in-memory table of best scores keyed by id, backed by an XML file in the saves folder.
 * GetBestScore and SetBestScore first call LoadRepositoryIfNotLoaded, which reads the file on
 * first use. If the file is missing or unreadable, that method starts from an empty repository
 * instead. SetBestScore changes only memory, and nothing reaches disk until Save is called. Each
 * stored score carries an integer array of game statistics whose first slot is replaced by an
 * MD5-derived check value.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using FinalDays.Client.Services.Score.Repository;
using FinalDays.Client.Services.World;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;

namespace FinalDays.Client.Services.Score
{
    internal static class ScorePersister
    {
        private static readonly string SaveFilePath = Path.Combine(GlobalOptions.SavesFolder, "FinalDaysScores.xml");
        /// <summary>
        /// Reference point for the timestamp in the last slot of the score data; it is a UTC
        /// instant, so it is compared against DateTime.UtcNow.
        /// </summary>
        private static readonly DateTime ScoreEpoch = new DateTime(2047, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// Stays null until the first GetBestScore or SetBestScore call, and serves as the loaded
        /// flag that Save checks.
        /// </summary>
        private static ScoreRepository _repository;

        private const string SaveFileName = "FinalDaysScores.xml";

        public static BestScore GetBestScore(string id)
        {
            LoadRepositoryIfNotLoaded();

            // Returns null when no entry has this id.
            return _repository.BestScores.FirstOrDefault(lp => lp.Id == id);
        }

        public static void SetBestScore(string id, int score, GameWorld gameWorld)
        {
            Logger.Instance.Debug($"SetBestScore: {id} = {score}");

            LoadRepositoryIfNotLoaded();

            BestScore bestScore = _repository.BestScores.FirstOrDefault(lp => lp.Id == id);

            if (bestScore != null)
            {
                // Only a strictly higher score replaces an existing entry; an equal score is
                // ignored, keeping the original data and timestamp.
                if (bestScore.Score >= score)
                {
                    return;
                }

                // Removes every entry with this id, so duplicates read from the file collapse into
                // the single new entry.
                _repository.BestScores.RemoveAll(lp => lp.Id == id);
            }

            _repository.BestScores.Add(new BestScore(id, score, CreateScoreData(score, gameWorld)));
        }

        /// <summary>
        /// Builds an 11-slot record: score, packed version, stage, the local player's deaths,
        /// kills, assists, shots and hits, game duration, player count and a timestamp. Slot 0 is
        /// then overwritten with the first four bytes of an MD5 hash taken over the whole array as
        /// it stood with the raw score.
        /// </summary>
        private static int[] CreateScoreData(int score, GameWorld gameWorld)
        {
            var scoreData = new int[11];

            scoreData[0] = score;

            Version version = BuildHelper.GetVersion();
            scoreData[1] = BitConverter.ToInt32(new byte[] { (byte)version.Major, (byte)version.Minor, (byte)version.Build, (byte)version.Revision }, 0);

            scoreData[2] = gameWorld.StageManager.StageNumber;
            scoreData[3] = gameWorld.LocalPlayer.Deaths;
            scoreData[4] = gameWorld.LocalPlayer.Kills;
            scoreData[5] = gameWorld.LocalPlayer.Assists;
            scoreData[6] = gameWorld.LocalPlayer.Shots;
            scoreData[7] = gameWorld.LocalPlayer.Hits;
            scoreData[8] = (int)gameWorld.StageManager.GameDuration;
            scoreData[9] = gameWorld.GameObjects.Players.Count;
            // Whole seconds elapsed since ScoreEpoch, floored.
            scoreData[10] = (int)Math.Floor((DateTime.UtcNow - ScoreEpoch).TotalSeconds);

            using (var md5Buffer = new MD5CryptoServiceProvider())
            {
                var buffer = new byte[scoreData.Length * sizeof(int)];

                // Copies the ints as raw bytes (44 bytes for 11 slots) so the hash covers every
                // slot in machine byte order.
                Buffer.BlockCopy(scoreData, 0, buffer, 0, buffer.Length);

                byte[] hash = md5Buffer.ComputeHash(buffer);

                // The hash was computed before this assignment, so it covers the raw score in slot
                // 0, not the hash value itself.
                scoreData[0] = BitConverter.ToInt32(hash, 0);
            }

            return scoreData;
        }

        private static void LoadRepositoryIfNotLoaded()
        {
            if (_repository != null)
            {
                return;
            }

            string path = SaveFilePath;

            // A missing file returns early with an empty repository and skips the cleanup below,
            // which would have nothing to remove anyway.
            if (!File.Exists(path))
            {
                Logger.Instance.Debug("Score file does not exist");

                _repository = new ScoreRepository();

                return;
            }

            // Attempt to load scores
            try
            {
                _repository = ScoreRepository.FromFile(path);

                Logger.Instance.Debug("Score file loaded");
            }
            catch (Exception e)
            {
                // After any read error the scores start empty, and a later Save writes that
                // repository to the same path.
                Logger.Instance.Error("Error reading score file! " + e.Message);

                // Fall back to default
                _repository = new ScoreRepository();
            }

            // Clean up top scores - remove blank profiles
            _repository.BestScores.RemoveAll(s => string.IsNullOrEmpty(s.Id));

            // Clean up top scores - clean up any invalid scores
            _repository.BestScores.RemoveAll(s => !s.IsValid());
        }

        /// <summary>
        /// Writes only once the repository has been loaded, and creates the saves folder first if
        /// it does not exist.
        /// </summary>
        public static void Save()
        {
            if (_repository == null)
            {
                return;
            }

            Logger.Instance.Debug("Saving score file");

            Directory.CreateDirectory(Path.GetDirectoryName(SaveFilePath));

            _repository.WriteToFile(SaveFilePath);
        }
    }
}
