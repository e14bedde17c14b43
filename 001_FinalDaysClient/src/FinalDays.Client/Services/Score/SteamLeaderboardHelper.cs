/*
 * Uploads best scores to Steam leaderboards and waits for pending uploads at shutdown. Each upload
 * goes onto a static task queue and finds or creates a leaderboard named after the score's Id,
 * then uploads the score with its data array as details, setting WasUploaded only on success.
 * Shutdown pumps Steam callbacks until the queue finishes or ten seconds pass, then saves scores
 * through ScorePersister, so it should be called while the Steam API is still running.
 */
using System.Threading.Tasks;
using FinalDays.Client.Models;
using FinalDays.Client.Services.Score.Repository;
using FinalDays.Client.Steam;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Logging;
using Steamworks;

namespace FinalDays.Client.Services.Score
{
    internal static class SteamLeaderboardHelper
    {
        private static readonly TaskQueue<bool> ScoreUploadTaskQueue = new TaskQueue<bool>();

        public static void Initialise()
        {
        }

        public static async Task<bool> UploadScoreAsync(BestScore bestScore)
        {
            Logger.Instance.Debug($"Steam->UploadScoreAsync({bestScore.Id}, {bestScore.Score})");

            // The queued delegate blocks on .Result, so the queued work covers the whole find and
            // upload sequence instead of ending at its first await.
            return await ScoreUploadTaskQueue.Enqueue(() => InternalUploadScoreAsync(bestScore).Result);
        }

	    private static async Task<bool> InternalUploadScoreAsync(BestScore bestScore)
	    {
            Logger.Instance.Debug($"Steam->InternalUploadScoreAsync({bestScore.Id}, {bestScore.Score})");

	        var leaderboardName = bestScore.Id;
            var findResults = await FindOrCreateLeaderboardAsync(leaderboardName, ELeaderboardSortMethod.k_ELeaderboardSortMethodDescending, ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNumeric);
            // An I/O failure, a timeout or a not-found flag each end the upload with false before
            // anything is sent.
            if (findResults.IoFailure || findResults.DidTimeout || findResults.Param.m_bLeaderboardFound == 0)
            {
                Logger.Instance.Error($"Steam: Failed to find/create leaderboard '{leaderboardName}'! (IOFailure={findResults.IoFailure}, DidTimeout={findResults.DidTimeout})");
                return false;
            }

            // KeepBest leaves a higher existing leaderboard score in place; the call can still
            // succeed with scoreChanged false.
            var uploadResults = await UploadLeaderboardScoreAsync(findResults.Param.m_hSteamLeaderboard, ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodKeepBest, bestScore.Score, bestScore.Data, bestScore.Data.Length);
            if (uploadResults.IoFailure || uploadResults.DidTimeout || uploadResults.Param.m_bSuccess == 0)
            {
                Logger.Instance.Error($"Steam: Failed to upload score to leaderboard '{leaderboardName}'! (IOFailure={uploadResults.IoFailure}, DidTimeout={uploadResults.DidTimeout})");
                return false;
            }

            Logger.Instance.Debug($"Steam: Successfully uploaded score to '{leaderboardName}' (scoreChanged={uploadResults.Param.m_bScoreChanged})");

            // Only this flag changes on success; it is written to disk later, when ScorePersister
            // saves.
            bestScore.WasUploaded = true;

            return true;
        }

        private static async Task<SteamApiCallResult<LeaderboardFindResult_t>> FindOrCreateLeaderboardAsync(string pchLeaderboardName, ELeaderboardSortMethod eLeaderboardSortMethod, ELeaderboardDisplayType eLeaderboardDisplayType)
        {
            Logger.Instance.Debug("Steam->FindOrCreateLeaderboardAsync(" + pchLeaderboardName + ")");

            // SteamApiHelper turns the Steam API call handle into an awaitable result with timeout
            // and I/O failure flags, given a timeout argument of 5000.
            return await SteamApiHelper.GetResultAsync<LeaderboardFindResult_t>(SteamUserStats.FindOrCreateLeaderboard(pchLeaderboardName, eLeaderboardSortMethod, eLeaderboardDisplayType), 5000);
        }

        private static async Task<SteamApiCallResult<LeaderboardScoreUploaded_t>> UploadLeaderboardScoreAsync(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount)
        {
            Logger.Instance.Debug($"Steam->UploadLeaderboardScoreAsync({hSteamLeaderboard}, {nScore})");
            
            return await SteamApiHelper.GetResultAsync<LeaderboardScoreUploaded_t>(SteamUserStats.UploadLeaderboardScore(hSteamLeaderboard, eLeaderboardUploadScoreMethod, nScore, pScoreDetails, cScoreDetailsCount), 5000);
        }

        public static void Shutdown()
        {
            WaitForScoreUploadsToComplete();
            ScorePersister.Save();
        }

        private static void WaitForScoreUploadsToComplete()
        {
            if (ScoreUploadTaskQueue.IsCompleted)
            {
                return;
            }

            Logger.Instance.Debug($"Steam: Waiting for leaderboard scores to finish uploading...");

            // Sets a deadline ten seconds from now, measured with the rough timer.
            var waitEnd = RoughTimerHelper.GetTimestamp() + RoughTimerHelper.ConvertFromSeconds(10d);
            while (!ScoreUploadTaskQueue.IsCompleted && RoughTimerHelper.GetTimestamp() < waitEnd)
            {
                // Steam call results are delivered only while callbacks are run, so the pending
                // uploads cannot finish unless this loop pumps them.
                SteamAPI.RunCallbacks();
            }

            // The loop ends on either condition, so the queue is checked again to tell completion
            // from timeout.
            if (ScoreUploadTaskQueue.IsCompleted)
            {
                Logger.Instance.Debug($"Steam: Leaderboard scores finished uploading");
            }
            else
            {
                Logger.Instance.Error($"Steam: Timed out waiting for leaderboard scores to upload!");
            }
        }
    }
}
