namespace FinalDays.Client.Services.Score
{
    /// <summary>
    /// One row of a downloaded leaderboard.
    /// </summary>
    internal interface ILeaderboardEntry
    {
        string Name { get; }

        int Score { get; }

        int GlobalRanking { get; }
    }
}
