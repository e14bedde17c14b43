using System;
using System.IO;
using FinalDays.Common.Services.FileAuthentication;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework.Content;
using Xunit;

namespace FinalDays.Tests.Maps
{
    /// <summary>
    /// Tests that change the working folder (where the game looks for Content/) run alone.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class WorkingFolderCollection
    {
        public const string Name = "Working folder";
    }

    [Collection(WorkingFolderCollection.Name)]
    public class MapLoadingTests : IDisposable
    {
        private readonly string _originalFolder = Directory.GetCurrentDirectory();
        private readonly string _trainingMap = Path.GetFullPath(Path.Combine("Content", "Maps", "Training.tmx"));
        private readonly string _tempFolder = Path.Combine(Path.GetTempPath(), "FinalDaysTests_" + Guid.NewGuid().ToString("N"));

        public MapLoadingTests()
        {
            if (Logger.Instance == null)
            {
                Logger.InitialiseConsoleOnly();
            }
            FileAuthenticator.LoadSignatures(typeof(GameServer).Assembly);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(_originalFolder);
            if (Directory.Exists(_tempFolder))
            {
                Directory.Delete(_tempFolder, true);
            }
        }

        [Fact]
        public void TrainingLoadsWithItsTilesPlaceholdersLightsAndObjects()
        {
            var map = MapDetail.FromFile("Training", true);

            Assert.Equal(40, map.Width);
            Assert.Equal(30, map.Height);
            Assert.True(map.Tiles[0].IsCollidable);
            Assert.False(map.Tiles[map.Width + 1].IsCollidable);
            Assert.Equal(16, map.Placeholders[MapPlaceholderType.Player].Count);
            Assert.Equal(24, map.Placeholders[MapPlaceholderType.Enemy].Count);
            Assert.Equal(6, map.Lights.Count);
            Assert.Contains(map.Objects, o => o.Type == MapObjectType.TrainingDummy);
        }

        [Fact]
        public void ChangedOfficialMapIsRefused()
        {
            WriteMap(Path.Combine("Content", "Maps", "Training.tmx"), File.ReadAllText(_trainingMap).Replace("Training", "Trainin9"));

            var exception = Assert.Throws<ContentLoadException>(() => MapDetail.FromFile("Training", true));
            Assert.Contains("not authentic", exception.Message);
        }

        [Fact]
        public void UnlistedOfficialMapIsRefused()
        {
            WriteMap(Path.Combine("Content", "Maps", "Copy.tmx"), File.ReadAllText(_trainingMap));

            Assert.Throws<ContentLoadException>(() => MapDetail.FromFile("Copy", true));
        }

        [Fact]
        public void CustomMapLoadsWithoutTheCheck()
        {
            WriteMap(Path.Combine("Content", "Maps-Custom", "Mine.tmx"), File.ReadAllText(_trainingMap).Replace("Training", "Mine"));

            var map = MapDetail.FromFile("Mine", false);

            Assert.Equal(16, map.Placeholders[MapPlaceholderType.Player].Count);
        }

        private void WriteMap(string relativePath, string text)
        {
            string path = Path.Combine(_tempFolder, relativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            Directory.SetCurrentDirectory(_tempFolder);
        }
    }
}
