// Plain stand-in for GameAnalyticsSDK.Net, written for Final Days: the analytics entry points the game's
// GameAnalyticsHelper needs (stage progression with score, training steps as design events). Nothing is
// collected or sent; every call returns at once.

namespace GameAnalyticsSDK.Net
{
    public static class GameAnalytics
    {
        public static void AddProgressionEvent(EGAProgressionStatus progressionStatus, string progression01,
            string progression02 = null, string progression03 = null, double score = 0)
        {
        }

        public static void AddDesignEvent(string eventId, double value = 0)
        {
        }
    }
}
