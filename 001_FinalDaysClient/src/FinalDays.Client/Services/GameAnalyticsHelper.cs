using FinalDays.Client.Services.World;
using FinalDays.Common.Services.Logging;
using GameAnalyticsSDK.Net;

namespace FinalDays.Client.Services
{
    /// <summary>
    /// Reports stage progression and training steps to GameAnalytics.
    /// </summary>
    internal static class GameAnalyticsHelper
    {
        public static void AddProgressionStartEvent(GameWorld gameWorld)
        {
            ClientStageManager stage = gameWorld.StageManager;
            Logger.Instance.Debug($"GameAnalytics: progression start {stage.GameModeType}:{stage.MapId}:{stage.Difficulty}");
            GameAnalytics.AddProgressionEvent(EGAProgressionStatus.Start, stage.GameModeType.ToString(), stage.MapId, stage.Difficulty.ToString());
        }

        public static void AddProgressionEventWithScore(EGAProgressionStatus status, GameWorld gameWorld)
        {
            ClientStageManager stage = gameWorld.StageManager;
            int score = gameWorld.LocalPlayer.Score;
            Logger.Instance.Debug($"GameAnalytics: progression {status} {stage.GameModeType}:{stage.MapId}:{stage.Difficulty} score {score}");
            GameAnalytics.AddProgressionEvent(status, stage.GameModeType.ToString(), stage.MapId, stage.Difficulty.ToString(), score);
        }

        public static void AddTrainingStartEvent(int step)
        {
            GameAnalytics.AddDesignEvent("Training:Start:" + step);
        }

        public static void AddTrainingCompleteEvent(int step)
        {
            GameAnalytics.AddDesignEvent("Training:Complete:" + step);
        }
    }
}
