/*
 * Requests Steam leaderboard data for a level and turns the results into table views.
 * RequestLeaderboards clears earlier requests and queues one for the level's score board, plus
 * "_HSS" and "_MSS" boards when the game mode has stage scores. GetTableView then builds one table
 * per request, or three side by side. Each table shows a loading, error or empty message until its
 * request has entries. The leaderboard type chosen at request time sets both the requested range
 * and the wording for an empty board.
 */
using FinalDays.Client.Services.Score;
using FinalDays.Client.Services.Table;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using Microsoft.Xna.Framework;
using System;
using System.Collections.Generic;

namespace FinalDays.Client.Steam
{
    internal class SteamLeaderboardDownloader : ILeaderboardDownloader
    {
        /// <summary>
        /// Requests are kept in a fixed order: 0 is the main score board, 1 is "_HSS" and 2 is
        /// "_MSS". GetTableView reads them by these indices.
        /// </summary>
        private readonly List<SteamLeaderboardRequest> _leaderboardRequests = new List<SteamLeaderboardRequest>(3);
        private GameModeType _gameMode;
        private LeaderboardType _leaderboardType;
        /// <summary>
        /// First rank of the global page, minus one; it is used for global requests and for the
        /// "---" empty-page text.
        /// </summary>
        private int _offset;

        protected virtual int TableSpacing => 10;
        /// <summary>
        /// Number of rows each table shows, and the size of the window around the player's own
        /// entry.
        /// </summary>
        public virtual int MaxEntries => 15;

        // -7, so the own ranking is centred with 7 entries above/under it.
        private int CentredStartOffset => -((MaxEntries - 1) / 2);

        /// <summary>
        /// With MaxEntries at 15, the start is -7 and the end is 15 - 1 - 7 = 7, which spans 15
        /// entries.
        /// </summary>
        private int CentredEndOffset => MaxEntries - 1 + CentredStartOffset;

        public void RequestLeaderboards(GameModeType gameMode, string levelId, LeaderboardType leaderboardType, int offset = 0)
        {
            // Reset runs before the levelId check, so an empty levelId leaves no requests and
            // every table shows LOADING.
            Reset(gameMode);

            _leaderboardType = leaderboardType;
            if (string.IsNullOrEmpty(levelId))
                return;

            _offset = offset;

            // The order of these Adds sets the indices that GetTableView reads back.
            _leaderboardRequests.Add(GetLeaderboardRequest(levelId, leaderboardType));
            if (ScoreManager.HasStageScores(gameMode))
            {
                _leaderboardRequests.Add(GetLeaderboardRequest(levelId + "_HSS", leaderboardType));
                _leaderboardRequests.Add(GetLeaderboardRequest(levelId + "_MSS", leaderboardType));
            }
        }

        public void Reset(GameModeType gameMode)
        {
            _gameMode = gameMode;
            _leaderboardRequests.Clear();
        }

        private SteamLeaderboardRequest GetLeaderboardRequest(string leaderboardName, LeaderboardType leaderboardType)
        {
            switch (leaderboardType)
            {
                case LeaderboardType.MyRanking: 
                    return SteamLeaderboardRequest.CreateMyRankingRequest(leaderboardName, CentredStartOffset, CentredEndOffset);
                case LeaderboardType.Friends: 
                    return SteamLeaderboardRequest.CreateFriendsRequest(leaderboardName);
                default: 
                    // The global page covers ranks _offset + 1 through _offset + MaxEntries; an
                    // offset of 15 requests ranks 16 to 30.
                    return SteamLeaderboardRequest.CreateGlobalRequest(leaderboardName, _offset + 1, _offset + MaxEntries);
            }
        }

        public ICellView GetTableView()
        {
            // Without stage scores only the best-scores table is built, from request 0.
            if (!ScoreManager.HasStageScores(_gameMode))
                return CreateTable("BEST SCORES");

            var topScoresTable = CreateTable("BEST SCORES");
            // Scores on the highest-survived board are stage numbers and are shown as stage names.
            var stagesSurvivedTable = CreateTable("HIGHEST SURVIVED", 1, stageNumber => ClientStageManager.GetStageName(_gameMode, stageNumber));
            var totalStagesSurvivedTable = CreateTable("MOST SURVIVED", 2);
            return new ColumnsView(new[] { topScoresTable, stagesSurvivedTable, totalStagesSurvivedTable }, TableSpacing);
        }

        private ICellView CreateTable(string title, int index = 0, Func<int, string> scoreFormatterFunc = null)
        {
            return CreateTable(title, GetRequest(index), scoreFormatterFunc);
        }

        private SteamLeaderboardRequest GetRequest(int index)
        {
            // An index past the end of the list gives null, which GetLeaderboardColumns shows as
            // loading.
            if (index > _leaderboardRequests.Count - 1)
                return null;

            return _leaderboardRequests[index];
        }

        protected virtual ICellView CreateTable(string title, SteamLeaderboardRequest request, Func<int, string> scoreFormatterFunc = null)
        {
            return new FrameCellView(
                new CentredRowsView(new ICellView[]
                {
                    new TextCellView(title, ContentProvider.MediumTitleFont),
                    new SpacerCellView(3),
                    GetLeaderboardColumns(request, scoreFormatterFunc)
                }),
                padding: 8);
        }

        protected TextColumnsCellView GetLeaderboardColumns(SteamLeaderboardRequest request, Func<int, string> scoreFormatterFunc)
        {
            if (request == null /* Stage scores were not available */ ||
                !request.HasCompleted)
                return CreateSimpleColumn("LOADING...");

            // Failure is checked only after completion, so a pending request shows LOADING rather
            // than an error.
            if (request.HasFailed)
                return CreateSimpleColumn("ERROR LOADING RESULTS!");

            if (request.Entries.Count == 0)
            {
                switch (_leaderboardType)
                {
                    case LeaderboardType.Friends:
                        return CreateSimpleColumn("No friends scores yet...", "Be the first to set one!");
                    case LeaderboardType.MyRanking:
                        return CreateSimpleColumn("You have no score yet...", "Play to set one!");
                    default:
                        // An empty global page beyond the first shows "---" instead of the "no
                        // scores" invitation.
                        return _offset > 0 ? CreateSimpleColumn("---") : CreateSimpleColumn("No scores yet...", "Be the first to set one!");
                }
            }

            int startIndex = 0;
            int endIndex = request.Entries.Count - 1;
            int highlightedRow = request.HighlightRow;

            // Trimming applies only when there are more than MaxEntries entries. With 20 entries
            // and the highlight at 18, the start is max(11, 0) = 11, which would end at 25. It is
            // then pulled back to 5..19, and the highlight becomes row 13.
            if (endIndex >= MaxEntries)
            {
                if (highlightedRow >= 0)
                {
                    startIndex = Math.Max(highlightedRow + CentredStartOffset, 0);
                    endIndex = startIndex + MaxEntries - 1;
                    if (endIndex >= request.Entries.Count)
                    {
                        startIndex = request.Entries.Count - MaxEntries;
                        endIndex = request.Entries.Count - 1;
                    }
                    highlightedRow -= startIndex;
                }
                else
                    endIndex = MaxEntries - 1;
            }

            var rankColumn = new TextColumnView(null, ColumnAlignment.Right);
            var nameColumn = new TextColumnView(null, ColumnAlignment.Left);
            var scoreColumn = new TextColumnView(null, ColumnAlignment.Right);

            for (int i = startIndex; i <= endIndex; i++)
            {
                var entry = request.Entries[i];

                // The rank comes from the entry's GlobalRanking, not from its position in the
                // trimmed window.
                rankColumn.AddLine("#" + entry.GlobalRanking);
                nameColumn.AddLine(entry.Name);
                scoreColumn.AddLine(scoreFormatterFunc != null ? scoreFormatterFunc(entry.Score) : entry.Score.ToString());
            }

            return new ColumnsWithHighlightRowView(new[] { rankColumn, nameColumn, scoreColumn }, highlightedRow);
        }

        /// <summary>
        /// Builds a one-column table holding a status message of one or two lines.
        /// </summary>
        private static TextColumnsCellView CreateSimpleColumn(string line1, string line2 = null)
        {
            var stubColumn = new TextColumnView(null, ColumnAlignment.Left);
            stubColumn.AddLine(line1);
            if (line2 != null)
                stubColumn.AddLine(line2);
            return new TextColumnsCellView(new[] { stubColumn });
        }
    }
}
