// Replacement for Steamworks.NET, written for Final Days from the game's calls: the local user's stats,
// achievements and leaderboards, kept in memory and saved by LocalStore (stats and achievements when
// StoreStats is called, leaderboards at each upload).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Steamworks
{
    public static class SteamUserStats
    {
        /// <summary>How many downloaded entry sets are kept before the oldest are let go.</summary>
        const int MaxDownloadsKept = 64;

        sealed class Download
        {
            public SavedLeaderboardEntry[] Rows;
            public int[] Ranks;
        }

        static readonly object Lock = new object();

        // What is on disk; leaderboards live only here.
        static SavedUserData _saved;

        // Current values: changed by Set*/Clear*, copied into _saved by StoreStats.
        static Dictionary<string, int> _intStats;
        static Dictionary<string, float> _floatStats;
        static Dictionary<string, long> _achievements;
        static readonly List<string> _unlockedSinceStore = new List<string>();

        static readonly SortedDictionary<ulong, Download> _downloads = new SortedDictionary<ulong, Download>();
        static ulong _lastDownloadId;

        internal static void Open()
        {
            lock(Lock)
            {
                _saved = LocalStore.Load();
                _intStats = new Dictionary<string, int>(_saved.IntStats);
                _floatStats = new Dictionary<string, float>(_saved.FloatStats);
                _achievements = new Dictionary<string, long>(_saved.Achievements);
                _unlockedSinceStore.Clear();
                _downloads.Clear();
            }
        }

        /// <summary>Forgets everything not stored (as Steam does with stats set but never stored).</summary>
        internal static void Close()
        {
            lock(Lock)
            {
                _saved = null;
                _intStats = null;
                _floatStats = null;
                _achievements = null;
                _unlockedSinceStore.Clear();
                _downloads.Clear();
            }
        }

        static bool IsOpen => _saved != null;

        // Stats and achievements.

        /// <summary>The stats are local, so they are ready at once: queues UserStatsReceived_t (OK).</summary>
        public static bool RequestCurrentStats()
        {
            if(!SteamAPI.IsRunning)
                return false;

            CallbackPump.Client.Post(new UserStatsReceived_t
            {
                m_nGameID = SteamAPI.AppId.m_AppId,
                m_eResult = EResult.k_EResultOK,
                m_steamIDUser = LocalUser.SteamId,
            });
            return true;
        }

        /// <summary>There is no stat schema offline: a stat never set reads as 0.</summary>
        public static bool GetStat(string pchName, out int pData)
        {
            lock(Lock)
            {
                pData = 0;
                if(!IsOpen || string.IsNullOrEmpty(pchName))
                    return false;
                _intStats.TryGetValue(pchName, out pData);
                return true;
            }
        }

        public static bool GetStat(string pchName, out float pData)
        {
            lock(Lock)
            {
                pData = 0f;
                if(!IsOpen || string.IsNullOrEmpty(pchName))
                    return false;
                _floatStats.TryGetValue(pchName, out pData);
                return true;
            }
        }

        public static bool SetStat(string pchName, int nData)
        {
            lock(Lock)
            {
                if(!IsOpen || string.IsNullOrEmpty(pchName))
                    return false;
                _intStats[pchName] = nData;
                return true;
            }
        }

        public static bool SetStat(string pchName, float fData)
        {
            lock(Lock)
            {
                if(!IsOpen || string.IsNullOrEmpty(pchName) || float.IsNaN(fData))
                    return false;
                _floatStats[pchName] = fData;
                return true;
            }
        }

        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            lock(Lock)
            {
                pbAchieved = false;
                if(!IsOpen || string.IsNullOrEmpty(pchName))
                    return false;
                pbAchieved = _achievements.ContainsKey(pchName);
                return true;
            }
        }

        public static bool SetAchievement(string pchName)
        {
            lock(Lock)
            {
                if(!IsOpen || string.IsNullOrEmpty(pchName))
                    return false;
                if(!_achievements.ContainsKey(pchName))
                {
                    _achievements[pchName] = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    _unlockedSinceStore.Add(pchName);
                }
                return true;
            }
        }

        /// <summary>
        /// Saves the current stats and achievements; queues UserAchievementStored_t for each achievement
        /// unlocked since the last store, then UserStatsStored_t (OK, or Fail when the file could not be written).
        /// </summary>
        public static bool StoreStats()
        {
            string[] unlocked;
            bool written;
            lock(Lock)
            {
                if(!IsOpen)
                    return false;

                _saved.IntStats = new Dictionary<string, int>(_intStats);
                _saved.FloatStats = new Dictionary<string, float>(_floatStats);
                _saved.Achievements = new Dictionary<string, long>(_achievements);
                written = LocalStore.Save(_saved);
                unlocked = _unlockedSinceStore.ToArray();
                _unlockedSinceStore.Clear();
            }

            ulong gameId = SteamAPI.AppId.m_AppId;
            foreach(string name in unlocked)
                CallbackPump.Client.Post(new UserAchievementStored_t { m_nGameID = gameId, m_rgchAchievementName = name });
            CallbackPump.Client.Post(new UserStatsStored_t
            {
                m_nGameID = gameId,
                m_eResult = written ? EResult.k_EResultOK : EResult.k_EResultFail,
            });
            return true;
        }

        // Leaderboards.

        /// <summary>Finds the named leaderboard, creating it with the given sort and display when it is new.</summary>
        public static SteamAPICall_t FindOrCreateLeaderboard(string pchLeaderboardName, ELeaderboardSortMethod eLeaderboardSortMethod, ELeaderboardDisplayType eLeaderboardDisplayType)
        {
            return FindBoard(pchLeaderboardName, create: true, eLeaderboardSortMethod, eLeaderboardDisplayType);
        }

        public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName)
        {
            return FindBoard(pchLeaderboardName, create: false, ELeaderboardSortMethod.k_ELeaderboardSortMethodNone, ELeaderboardDisplayType.k_ELeaderboardDisplayTypeNone);
        }

        static SteamAPICall_t FindBoard(string name, bool create, ELeaderboardSortMethod sortMethod, ELeaderboardDisplayType displayType)
        {
            LeaderboardFindResult_t result = default;
            lock(Lock)
            {
                if(!IsOpen)
                    return SteamAPICall_t.Invalid;

                if(!string.IsNullOrEmpty(name) && name.Length <= Constants.k_cchLeaderboardNameMax)
                {
                    int index = _saved.Leaderboards.FindIndex(board => board.Name == name);
                    if(index < 0 && create && sortMethod != ELeaderboardSortMethod.k_ELeaderboardSortMethodNone)
                    {
                        _saved.Leaderboards.Add(new SavedLeaderboard { Name = name, SortMethod = sortMethod, DisplayType = displayType });
                        LocalStore.Save(_saved);
                        index = _saved.Leaderboards.Count - 1;
                    }

                    if(index >= 0)
                    {
                        result.m_hSteamLeaderboard = new SteamLeaderboard_t((ulong)index + 1);
                        result.m_bLeaderboardFound = 1;
                    }
                }
            }
            return CallbackPump.Client.Finish(result);
        }

        /// <summary>
        /// Records the local user's score. KeepBest keeps the better of the old and new score by the
        /// leaderboard's sort method; ForceUpdate always replaces it. Gives LeaderboardScoreUploaded_t.
        /// </summary>
        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount)
        {
            LeaderboardScoreUploaded_t result;
            lock(Lock)
            {
                SavedLeaderboard board = GetBoard(hSteamLeaderboard);
                if(board == null
                    || cScoreDetailsCount < 0
                    || cScoreDetailsCount > Constants.k_cLeaderboardDetailsMax
                    || (cScoreDetailsCount > 0 && (pScoreDetails == null || pScoreDetails.Length < cScoreDetailsCount)))
                    return SteamAPICall_t.Invalid;

                ulong user = LocalUser.SteamId.m_SteamID;
                int[] details = new int[cScoreDetailsCount];
                if(cScoreDetailsCount > 0)
                    Array.Copy(pScoreDetails, details, cScoreDetailsCount);

                int previousRank = RankOf(board, user);
                SavedLeaderboardEntry entry = board.Entries.Find(e => e.SteamId == user);
                bool changed;
                if(entry == null)
                {
                    board.Entries.Add(new SavedLeaderboardEntry { SteamId = user, Score = nScore, Details = details });
                    changed = true;
                }
                else if(eLeaderboardUploadScoreMethod == ELeaderboardUploadScoreMethod.k_ELeaderboardUploadScoreMethodForceUpdate
                    || IsBetter(board.SortMethod, nScore, entry.Score))
                {
                    changed = entry.Score != nScore;
                    entry.Score = nScore;
                    entry.Details = details;
                }
                else
                {
                    changed = false;
                }

                bool written = LocalStore.Save(_saved);
                result = new LeaderboardScoreUploaded_t
                {
                    m_bSuccess = (byte)(written ? 1 : 0),
                    m_hSteamLeaderboard = hSteamLeaderboard,
                    m_nScore = nScore,
                    m_bScoreChanged = (byte)(changed ? 1 : 0),
                    m_nGlobalRankNew = RankOf(board, user),
                    m_nGlobalRankPrevious = previousRank,
                };
            }
            return CallbackPump.Client.Finish(result);
        }

        /// <summary>
        /// Global: the entries ranked nRangeStart..nRangeEnd (1-based, inclusive). GlobalAroundUser: the entries
        /// from the user's rank + nRangeStart to the user's rank + nRangeEnd (none when the user has no score).
        /// Friends: there are no friends offline, so only the local user's entry. Gives LeaderboardScoresDownloaded_t.
        /// </summary>
        public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd)
        {
            LeaderboardScoresDownloaded_t result;
            lock(Lock)
            {
                SavedLeaderboard board = GetBoard(hSteamLeaderboard);
                if(board == null)
                    return SteamAPICall_t.Invalid;

                SavedLeaderboardEntry[] ranked = Ranked(board);
                ulong user = LocalUser.SteamId.m_SteamID;
                int userRank = Array.FindIndex(ranked, e => e.SteamId == user) + 1;

                int first, last;
                switch(eLeaderboardDataRequest)
                {
                    case ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal:
                        first = nRangeStart;
                        last = nRangeEnd;
                        break;
                    case ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser:
                        first = userRank == 0 ? 1 : userRank + nRangeStart;
                        last = userRank == 0 ? 0 : userRank + nRangeEnd;
                        break;
                    case ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends:
                        first = last = userRank == 0 ? -1 : userRank;
                        break;
                    default:
                        return SteamAPICall_t.Invalid;
                }
                first = Math.Max(first, 1);
                last = Math.Min(last, ranked.Length);

                Download download = new Download
                {
                    Rows = first > last ? Array.Empty<SavedLeaderboardEntry>() : ranked.Skip(first - 1).Take(last - first + 1).ToArray(),
                };
                download.Ranks = Enumerable.Range(first, download.Rows.Length).ToArray();

                ulong id = ++_lastDownloadId;
                _downloads[id] = download;
                while(_downloads.Count > MaxDownloadsKept)
                    _downloads.Remove(_downloads.Keys.First());

                result = new LeaderboardScoresDownloaded_t
                {
                    m_hSteamLeaderboard = hSteamLeaderboard,
                    m_hSteamLeaderboardEntries = new SteamLeaderboardEntries_t(id),
                    m_cEntryCount = download.Rows.Length,
                };
            }
            return CallbackPump.Client.Finish(result);
        }

        /// <summary>Reads row index of a download; copies up to cDetailsMax detail ints into pDetails when given.</summary>
        public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index, out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax)
        {
            lock(Lock)
            {
                pLeaderboardEntry = default;
                if(!_downloads.TryGetValue(hSteamLeaderboardEntries.m_SteamLeaderboardEntries, out Download download)
                    || index < 0 || index >= download.Rows.Length)
                    return false;

                SavedLeaderboardEntry row = download.Rows[index];
                pLeaderboardEntry = new LeaderboardEntry_t
                {
                    m_steamIDUser = new CSteamID(row.SteamId),
                    m_nGlobalRank = download.Ranks[index],
                    m_nScore = row.Score,
                    m_cDetails = row.Details.Length,
                };

                if(pDetails != null && cDetailsMax > 0)
                    Array.Copy(row.Details, pDetails, Math.Min(row.Details.Length, Math.Min(cDetailsMax, pDetails.Length)));
                return true;
            }
        }

        static SavedLeaderboard GetBoard(SteamLeaderboard_t handle)
        {
            if(!IsOpen || handle.m_SteamLeaderboard == 0 || handle.m_SteamLeaderboard > (ulong)_saved.Leaderboards.Count)
                return null;
            return _saved.Leaderboards[(int)handle.m_SteamLeaderboard - 1];
        }

        static bool IsBetter(ELeaderboardSortMethod sortMethod, int score, int than)
        {
            return sortMethod == ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending ? score < than : score > than;
        }

        /// <summary>Best first by the sort method; equal scores keep the order they were first uploaded in.</summary>
        static SavedLeaderboardEntry[] Ranked(SavedLeaderboard board)
        {
            return board.SortMethod == ELeaderboardSortMethod.k_ELeaderboardSortMethodAscending
                ? board.Entries.OrderBy(e => e.Score).ToArray()
                : board.Entries.OrderByDescending(e => e.Score).ToArray();
        }

        static int RankOf(SavedLeaderboard board, ulong steamId)
        {
            return Array.FindIndex(Ranked(board), e => e.SteamId == steamId) + 1;
        }
    }
}
