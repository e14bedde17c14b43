/*
 * Fetches a Steam leaderboard in the background and wraps each row for display. A
 * SteamLeaderboardRequest starts its download from the constructor, so callers poll HasCompleted,
 * HasFailed and Entries instead of awaiting it. The download finds the leaderboard by name,
 * downloads the requested rows and builds one SteamLeaderboardEntry per row, noting which row
 * belongs to the local user. Each entry shows a placeholder name and fills in the player's persona
 * name once Steam has it, either at once or through the PersonaStateChanged event.
 */
using Steamworks;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FinalDays.Client.Services.Score;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Logging;
using LogLevel = FinalDays.Common.Services.Logging.LogLevel;

namespace FinalDays.Client.Steam
{
    class SteamLeaderboardEntry : ILeaderboardEntry
    {
        /// <summary>
        /// Starts as a placeholder and is replaced in RetrieveName, possibly later from an event
        /// handler, so a display that reads it each frame picks up the change.
        /// </summary>
        public string Name { get; private set; }

        public int Score { get; }

        public int GlobalRanking { get; }

        public SteamLeaderboardEntry(LeaderboardEntry_t entry)
        {
            _steamId = entry.m_steamIDUser;
            Name = "Loading...";

            // The handler is attached before asking Steam, and RetrieveName detaches it, so each
            // entry listens only until its own name has been read.
            SteamApiHelper.PersonaStateChanged += OnPersonaStateChange;
            // A true result means Steam must still fetch the data, so the name arrives later
            // through OnPersonaStateChange; false means the data is already available and the name
            // is read immediately.
            if (SteamFriends.RequestUserInformation(_steamId, true /* only require nickname */))
            {
                Common.Services.Logging.Logger.LogSensitiveValues(LogLevel.Info, "Steam: Requesting user information for {0}", _steamId);
            }
            else
            {
                RetrieveName();
            }

            Score = entry.m_nScore;
            GlobalRanking = entry.m_nGlobalRank;
        }

        /// <summary>
        /// Every subscribed entry hears every persona change, so it filters by Steam ID and by the
        /// name-change flag before reading the name.
        /// </summary>
        private void OnPersonaStateChange(object sender, PersonaStateChange_t param)
        {
            if (param.m_ulSteamID != _steamId.m_SteamID)
            {
                return; // Not for this user.
            }

            if (!param.m_nChangeFlags.HasFlag(EPersonaChange.k_EPersonaChangeName))
            {
                return; // Not a change we are interested in.
            }

            Common.Services.Logging.Logger.LogSensitiveValues(LogLevel.Info, "Steam: Received user info for {0}", _steamId);
            RetrieveName();
        }

        private void RetrieveName()
        {
            // The handler is removed first so later persona changes for the same user do not read
            // the name again.
            SteamApiHelper.PersonaStateChanged -= OnPersonaStateChange;
            Name = SteamFriends.GetFriendPersonaName(_steamId).Filter();

            ContentProvider.MediumDynamicFont.AddGlyphsIfMissing(Name);
        }

        private readonly CSteamID _steamId;
    }

    class SteamLeaderboardRequest
    {
        public IReadOnlyList<ILeaderboardEntry> Entries => _entries;

        /// <summary>
        /// Index into Entries of the local user's row, or -1 when that user is not among the
        /// downloaded rows.
        /// </summary>
        public int HighlightRow { get; private set; } = -1;

        public bool HasFailed { get; private set; }

        /// <summary>
        /// A leaderboard that is not found or has no rows completes with an empty list rather than
        /// failing; only I/O failures and timeouts set HasFailed.
        /// </summary>
        public bool HasCompleted => _entries != null || HasFailed;

        private SteamLeaderboardRequest(string leaderboardName, ELeaderboardDataRequest requestType, int rangeStart, int rangeEnd)
        {
            // The Task is not kept; results surface only through the properties above.
            Task.Run(() => DownloadEntriesAsync(leaderboardName, requestType, rangeStart, rangeEnd));
        }

        public static SteamLeaderboardRequest CreateGlobalRequest(string leaderboardName, int rangeStart, int rangeEnd)
        {
            return new SteamLeaderboardRequest(leaderboardName, ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal, rangeStart, rangeEnd);
        }

        public static SteamLeaderboardRequest CreateMyRankingRequest(string leaderboardName, int rangeStart, int rangeEnd)
        {
            // For this request type Steam treats rangeStart and rangeEnd as offsets around the
            // local user's rank, so -4 and 5 ask for four rows above and five below.
            return new SteamLeaderboardRequest(leaderboardName, ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser, rangeStart, rangeEnd);
        }

        public static SteamLeaderboardRequest CreateFriendsRequest(string leaderboardName)
        {
            // The range arguments are passed as 0 for the friends request.
            return new SteamLeaderboardRequest(leaderboardName, ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends, 0, 0);
        }

        private async Task DownloadEntriesAsync(string leaderboardName, ELeaderboardDataRequest requestType, int rangeStart, int rangeEnd)
        {
            Logger.Instance.Debug($"SteamLeaderboardRequest: DownloadEntriesAsync({leaderboardName}, {requestType}, {rangeStart}, {rangeEnd})");

            var findResult = await FindLeaderboardAsync(leaderboardName);
            if (findResult.IoFailure || findResult.DidTimeout)
            {
                Logger.Instance.Debug($"SteamLeaderboardRequest: FindLeaderboardAsync({leaderboardName}) {(findResult.IoFailure ? "IO failure" : "timeout")}");
                HasFailed = true;
                return;
            }

            if (findResult.Param.m_bLeaderboardFound == 0)
            {
                Logger.Instance.Debug($"SteamLeaderboardRequest: {leaderboardName} not found");
                _entries = new List<ILeaderboardEntry>();
                return; // The leaderboard was not found.
            }

            Logger.Instance.Debug($"SteamLeaderboardRequest: Found {leaderboardName}");

            var findEntries = await DownloadLeaderboardEntriesAsync(findResult.Param.m_hSteamLeaderboard, requestType, rangeStart, rangeEnd);
            if (findEntries.IoFailure || findEntries.DidTimeout)
            {
                Logger.Instance.Debug($"SteamLeaderboardRequest: DownloadLeaderboardEntriesAsync({findResult.Param.m_hSteamLeaderboard}) {(findEntries.IoFailure ? "IO failure" : "timeout")}");
                HasFailed = true;
                return;
            }

            if (findEntries.Param.m_cEntryCount == 0)
            {
                Logger.Instance.Debug($"SteamLeaderboardRequest: {leaderboardName} has no entries");
                _entries = new List<ILeaderboardEntry>();
                return;
            }

            Logger.Instance.Debug($"SteamLeaderboardRequest: {leaderboardName} has {findEntries.Param.m_cEntryCount} entries");

            var entries = new List<ILeaderboardEntry>(findEntries.Param.m_cEntryCount);

            for (var i = 0; i < findEntries.Param.m_cEntryCount; i++)
            {
                LeaderboardEntry_t entry;
                // Rows that fail to read are skipped, and passing null with 0 requests no extra
                // detail values.
                if (SteamUserStats.GetDownloadedLeaderboardEntry(findEntries.Param.m_hSteamLeaderboardEntries, i, out entry, null, 0))
                {
                    entries.Add(new SteamLeaderboardEntry(entry));
                    if (entry.m_steamIDUser.m_SteamID == SteamApiHelper.SteamId)
                    {
                        // Taken from entries.Count rather than i so the index stays aligned with
                        // the list even after skipped rows.
                        HighlightRow = entries.Count - 1;
                    }
                }
            }

            // Assigned only after the list is fully built, because a non-null value is what makes
            // HasCompleted true.
            _entries = entries;
            Logger.Instance.Debug($"SteamLeaderboardRequest: Completed request for {leaderboardName}");
        }

        private static async Task<SteamApiCallResult<LeaderboardFindResult_t>> FindLeaderboardAsync(string pchLeaderboardName)
        {
            // Both lookups pass a timeout argument of 5000 to GetResultAsync; DownloadEntriesAsync
            // then checks IoFailure and DidTimeout on the returned result.
            return await SteamApiHelper.GetResultAsync<LeaderboardFindResult_t>(SteamUserStats.FindLeaderboard(pchLeaderboardName), 5000);
        }

        private static async Task<SteamApiCallResult<LeaderboardScoresDownloaded_t>> DownloadLeaderboardEntriesAsync(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd)
        {
            return await SteamApiHelper.GetResultAsync<LeaderboardScoresDownloaded_t>(SteamUserStats.DownloadLeaderboardEntries(hSteamLeaderboard, eLeaderboardDataRequest, nRangeStart, nRangeEnd), 5000);
        }

        private List<ILeaderboardEntry> _entries;
    }
}
