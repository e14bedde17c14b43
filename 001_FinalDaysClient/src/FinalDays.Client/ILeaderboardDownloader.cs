using FinalDays.Client.Services.Table;
using FinalDays.Common.Definitions;

namespace FinalDays.Client
{
    /// <summary>
    /// Requests a level's leaderboards and shows what has arrived so far as a table.
    /// </summary>
    internal interface ILeaderboardDownloader
    {
        int MaxEntries { get; }

        void RequestLeaderboards(GameModeType gameMode, string levelId, LeaderboardType leaderboardType, int offset = 0);

        void Reset(GameModeType gameMode);

        ICellView GetTableView();
    }
}
