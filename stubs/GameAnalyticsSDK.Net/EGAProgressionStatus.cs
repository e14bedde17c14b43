// Plain stand-in for GameAnalyticsSDK.Net, written for Final Days from the game's calls: the progression
// status the game passes to its own analytics helper (ClientStageManager: Complete, Fail; a stage start
// is reported as Start).

namespace GameAnalyticsSDK.Net
{
    public enum EGAProgressionStatus
    {
        Undefined = 0,
        Start = 1,
        Complete = 2,
        Fail = 3
    }
}
