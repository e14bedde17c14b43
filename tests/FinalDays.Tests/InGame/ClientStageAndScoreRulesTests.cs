using FinalDays.Client.Services.Score;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Services.Logging;
using Xunit;

namespace FinalDays.Tests.InGame
{
    [Collection(Maps.WorkingFolderCollection.Name)]
    public class ClientStageAndScoreRulesTests
    {
        private readonly ClientStageManager _stages = new ClientStageManager(BareGameWorld.Create());

        public ClientStageAndScoreRulesTests()
        {
            if (Logger.Instance == null)
            {
                Logger.InitialiseConsoleOnly();
            }
        }

        [Fact]
        public void StageEvents_FromAResetBegin_ThroughTheEnemyCount_ToTheEndOrAFailure()
        {
            int resets = 0;
            _stages.StageReset += (sender, e) => resets++;

            _stages.HandleStageEvent(StageEventPacket.CreateBegin("DAY 1/W2", 2, 3, 1, true, false, true));
            Assert.Equal(("DAY 1/W2", 2, 3, 1), (_stages.StageName, _stages.StageNumber, _stages.StartPlayerCount, _stages.StartBotCount));
            Assert.True(_stages.IsReadyToStart && _stages.HasEnemyCounts && !_stages.IsStageInProgress);
            Assert.Equal(1, resets);

            _stages.UpdateStageDetails(new UpdateStageDetailsPacket(17));
            Assert.Equal(17, _stages.EnemiesRemaining);

            _stages.HandleStageEvent(StageEventPacket.CreateCompleted());
            Assert.Equal(0, _stages.EnemiesRemaining);
            Assert.False(_stages.IsReadyToStart || _stages.IsStageInProgress || _stages.DidFail);

            _stages.HandleStageEvent(StageEventPacket.CreateReadyToStart());
            Assert.True(_stages.IsReadyToStart);

            _stages.HandleStageEvent(StageEventPacket.CreateFailed());
            Assert.True(_stages.DidFail);
            Assert.False(_stages.IsReadyToStart);

            _stages.HandleStageEvent(StageEventPacket.CreateBegin("DAY 1/W3", 3, 3, 1, true, false, false));
            Assert.Equal(1, resets);
        }

        [Fact]
        public void StageNames_StoryCountsDaysOfFiveWaves_DungeonCrawlCountsFloors_OthersCountStages()
        {
            Assert.Equal("DAY 1/W1", ClientStageManager.GetStageName(GameModeType.Story, 1));
            Assert.Equal("DAY 2/W5", ClientStageManager.GetStageName(GameModeType.Story, 10));
            Assert.Equal("DAY 3/W1", ClientStageManager.GetStageName(GameModeType.Story, 11));
            Assert.Equal("FLOOR B4", ClientStageManager.GetStageName(GameModeType.DungeonCrawl, 4));
            Assert.Equal("7", ClientStageManager.GetStageName(GameModeType.LastStand, 7));
        }

        [Fact]
        public void BestScoresAreKeptPerMapDifficultyAndScoreVersion_AndApartInDevMode()
        {
            bool wasDevMode = GlobalOptions.IsDevMode;
            try
            {
                GlobalOptions.IsDevMode = false;
                Assert.Equal("LS_Compound-D2-V2", ScoreManager.GetLevelId("LS_Compound", DifficultyType.Elite));
                Assert.Equal("LS_Compound-D0", ScoreManager.GetLevelId("LS_Compound", DifficultyType.Recruit, 1));

                GlobalOptions.IsDevMode = true;
                Assert.Equal("DEV_LS_Compound-D1-V2", ScoreManager.GetLevelId("LS_Compound", DifficultyType.Veteran));
            }
            finally
            {
                GlobalOptions.IsDevMode = wasDevMode;
            }

            Assert.True(ScoreManager.HasStageScores(GameModeType.LastStand));
            Assert.True(ScoreManager.HasStageScores(GameModeType.Eradication));
            Assert.False(ScoreManager.HasStageScores(GameModeType.Story));
        }
    }
}
