namespace FinalDays.Client
{
    /// <summary>
    /// Which leaderboard entries to show (stored by number in the settings).
    /// </summary>
    public enum LeaderboardType
    {
        Global,
        Friends,
        MyRanking
    }
}
