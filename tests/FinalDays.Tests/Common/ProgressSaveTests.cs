using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.ProgressRepository;
using Xunit;

namespace FinalDays.Tests.Common
{
    public class ProgressSaveTests
    {
        private static readonly XmlSerializer SaveSerializer = new XmlSerializer(typeof(GameSave));
        private static readonly string SaveFile;

        static ProgressSaveTests()
        {
            // The saves folder lies under LocalApplicationData, which is $XDG_DATA_HOME here: point it at a fresh
            // folder and leave a save there before GameSaveHelper first reads it.
            string dataHome = Path.Combine(Path.GetTempPath(), "finaldays-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(dataHome, true);
            SaveFile = Path.Combine(GlobalOptions.SavesFolder, "FinalDaysSave.xml");

            var save = new GameSave();
            save.PersistentOptions.SetPasswordHash("s3cret");
            save.PersistentOptions.GoreLevel = GoreLevelType.GreenBlood;
            save.LevelProgress.Add(new LevelProgressEntry { MissionId = "L-House", Difficulty = (int)DifficultyType.Elite, Progress = 4 });
            using (FileStream stream = File.Create(SaveFile))
            {
                SaveSerializer.Serialize(stream, save);
            }
        }

        [Fact]
        public void TheSaveIsReadOnFirstUse_AndThePasswordIsCheckedAgainstItsHash()
        {
            PersistentOptions options = GameSaveHelper.PersistentOptions;

            Assert.True(options.DoesPasswordMatchHash("s3cret"));
            Assert.False(options.DoesPasswordMatchHash("S3cret"));
            Assert.DoesNotContain("s3cret", File.ReadAllText(SaveFile));
            Assert.Equal(GoreLevelType.GreenBlood, options.GoreLevel);
            Assert.Equal(4, GameSaveHelper.GetLevelProgress("L-House", DifficultyType.Elite));
            Assert.Equal(0, GameSaveHelper.GetLevelProgress("L-House", DifficultyType.Recruit));
        }

        [Fact]
        public void LevelProgress_KeepsTheBestLevel_AndIsWrittenToTheFile()
        {
            GameSaveHelper.SaveLevelProgress("L-Mall", DifficultyType.Veteran, 3);
            GameSaveHelper.SaveLevelProgress("L-Mall", DifficultyType.Veteran, 2);

            Assert.Equal(3, GameSaveHelper.GetLevelProgress("L-Mall", DifficultyType.Veteran));
            GameSave written;
            using (FileStream stream = File.OpenRead(SaveFile))
            {
                written = (GameSave)SaveSerializer.Deserialize(stream);
            }
            Assert.Equal(3, written.LevelProgress.Single(p => p.MissionId == "L-Mall").Progress);
            Assert.True(written.PersistentOptions.DoesPasswordMatchHash("s3cret"));
        }

        [Fact]
        public void PersistentOptions_AnEmptyPasswordClearsIt_AndEachHashHasItsOwnSalt()
        {
            var first = new PersistentOptions();
            var second = new PersistentOptions();
            first.SetPasswordHash("1234");
            second.SetPasswordHash("1234");
            Assert.NotEqual(first.PasswordSalt, second.PasswordSalt);
            Assert.NotEqual(first.PasswordHash, second.PasswordHash);

            first.SetPasswordHash("");
            Assert.False(first.HasPassword);
            Assert.False(first.DoesPasswordMatchHash(""));
            Assert.Null(first.PasswordSalt);
        }
    }
}
