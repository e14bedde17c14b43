using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using FinalDays.Client;
using FinalDays.Client.Services.Score;
using FinalDays.Client.Services.Score.Repository;
using FinalDays.Client.Steam;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Stats;
using Steamworks;
using Xunit;

namespace FinalDays.Tests.Client
{
    /// <summary>
    /// Leaderboards and stats through the game's Steam helpers, on the Steam stand-in (kept in the test's folder).
    /// Call results arrive when SteamAPI.RunCallbacks runs, as SteamApiHelper.Update does each frame.
    /// </summary>
    [Collection(Maps.WorkingFolderCollection.Name)]
    public class SteamTests
    {
        public SteamTests()
        {
            ClientTestEnvironment.Ensure();
            Assert.True(SteamApiHelper.Init());
        }

        private static void PumpUntil(Func<bool> done)
        {
            var clock = Stopwatch.StartNew();
            while (!done())
            {
                Assert.True(clock.ElapsedMilliseconds < 10000, "Steam call did not finish");
                SteamAPI.RunCallbacks();
                Thread.Sleep(1);
            }
        }

        private static T Pump<T>(Task<T> task)
        {
            PumpUntil(() => task.IsCompleted);
            return task.Result;
        }

        private static LeaderboardEntry_t ReadOwnEntry(string board, int[] details)
        {
            var found = Pump(SteamUserStats.FindLeaderboard(board).GetResultAsync<LeaderboardFindResult_t>(5000));
            var downloaded = Pump(SteamUserStats.DownloadLeaderboardEntries(found.Param.m_hSteamLeaderboard,
                ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal, 1, 10).GetResultAsync<LeaderboardScoresDownloaded_t>(5000));
            Assert.Equal(1, downloaded.Param.m_cEntryCount);
            Assert.True(SteamUserStats.GetDownloadedLeaderboardEntry(downloaded.Param.m_hSteamLeaderboardEntries, 0, out LeaderboardEntry_t entry, details, details.Length));
            return entry;
        }

        [Fact]
        public void UploadScore_CreatesTheBoard_AndKeepsTheBestScoreWithItsData()
        {
            string board = "TEST-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var first = new BestScore(board, 500, new[] { 11, 12 });

            Assert.True(Pump(SteamLeaderboardHelper.UploadScoreAsync(first)));
            Assert.True(first.WasUploaded);
            Assert.True(Pump(SteamLeaderboardHelper.UploadScoreAsync(new BestScore(board, 300, new[] { 21, 22 }))));

            var details = new int[2];
            LeaderboardEntry_t entry = ReadOwnEntry(board, details);
            Assert.Equal(500, entry.m_nScore);
            Assert.Equal(new[] { 11, 12 }, details);
            Assert.Equal(SteamApiHelper.SteamId, entry.m_steamIDUser.m_SteamID);

            Assert.True(Pump(SteamLeaderboardHelper.UploadScoreAsync(new BestScore(board, 700, new[] { 31, 32 }))));
            Assert.Equal(700, ReadOwnEntry(board, details).m_nScore);
            Assert.Equal(new[] { 31, 32 }, details);
        }

        [Fact]
        public void LeaderboardRequest_ForABoardThatDoesNotExist_CompletesEmpty()
        {
            SteamLeaderboardRequest request = SteamLeaderboardRequest.CreateMyRankingRequest("TEST-none-" + Guid.NewGuid().ToString("N"), -4, 5);

            PumpUntil(() => request.HasCompleted);

            Assert.False(request.HasFailed);
            Assert.Empty(request.Entries);
            Assert.Equal(-1, request.HighlightRow);
        }

        [Fact]
        public void MyRankingRequest_ReturnsTheEntriesAroundTheUser_InRankOrder()
        {
            string board = "TEST-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // Twenty other players' scores, 2000 down to 100, as Steam's servers would hold them.
            SteamApiHelper.Shutdown();
            string path = Path.Combine(Environment.GetEnvironmentVariable("FINALDAYS_STEAM_STANDIN_DIR"), "userdata.json");
            JsonObject data = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)).AsObject() : new JsonObject();
            var others = new JsonArray();
            for (int i = 0; i < 20; i++)
            {
                others.Add(new JsonObject { ["SteamId"] = 76561197960300000UL + (ulong)i, ["Score"] = 2000 - i * 100 });
            }
            data["Leaderboards"] ??= new JsonArray();
            data["Leaderboards"].AsArray().Add(new JsonObject { ["Name"] = board, ["SortMethod"] = (int)ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending, ["DisplayType"] = (int)ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric, ["Entries"] = others });
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, data.ToJsonString());
            Assert.True(SteamApiHelper.Init());

            Assert.True(Pump(SteamLeaderboardHelper.UploadScoreAsync(new BestScore(board, 1050, new int[0]))));
            SteamLeaderboardRequest request = SteamLeaderboardRequest.CreateMyRankingRequest(board, -7, 7);
            PumpUntil(() => request.HasCompleted);

            Assert.False(request.HasFailed);
            Assert.Equal(Enumerable.Range(4, 15), request.Entries.Select(entry => entry.GlobalRanking));
            Assert.Equal(new[] { 1700, 1600, 1500, 1400, 1300, 1200, 1100, 1050, 1000, 900, 800, 700, 600, 500, 400 },
                request.Entries.Select(entry => entry.Score));
            Assert.Equal(7, request.HighlightRow);
        }

        [Fact]
        public void UpdateStat_AbsoluteStatsOnlyRise_RelativeStatsAdd()
        {
            SteamUserStats.GetStat(StatDetails.Get(StatType.TotalKills).ApiId, out int killsBefore);

            StatHelper.UpdateStat(StatType.MaxSinglePipeBombKills, 5);
            StatHelper.UpdateStat(StatType.MaxSinglePipeBombKills, 3);
            Assert.True(SteamUserStats.GetStat("STAT_MaxSinglePipeBombKills", out int best));
            Assert.Equal(5, best);
            StatHelper.UpdateStat(StatType.MaxSinglePipeBombKills, 8);
            SteamUserStats.GetStat("STAT_MaxSinglePipeBombKills", out best);
            Assert.Equal(8, best);

            StatHelper.UpdateStat(StatType.TotalKills, 4);
            StatHelper.UpdateStat(StatType.TotalKills, 3);
            SteamUserStats.GetStat("STAT_TotalKills", out int kills);
            Assert.Equal(killsBefore + 7, kills);
        }

        [Fact]
        public void SetAchievement_WithADifficulty_UnlocksItAndEveryEasierDifficulty()
        {
            StatHelper.SetAchievement(AchievementType.Rescued, DifficultyType.Elite);
            StatHelper.SetAchievement(AchievementType.FireInTheHole);

            foreach (string unlocked in new[] { "ACH_002-D0", "ACH_002-D1", "ACH_002-D2", "ACH_003" })
            {
                Assert.True(SteamUserStats.GetAchievement(unlocked, out bool achieved));
                Assert.True(achieved, unlocked);
            }
            SteamUserStats.GetAchievement("ACH_002-D3", out bool suicidal);
            Assert.False(suicidal);
            SteamUserStats.GetAchievement("ACH_002", out bool plain);
            Assert.False(plain);
        }
    }
}
