/*
 * Runs matchmaking from a menu where the player picks a preferred mode, mission and difficulty,
 * then drives a timed search from Update through a small state machine. Choosing Find Game, or the
 * first Update when constructed with willStartFind, saves the options, shows a progress panel and
 * starts querying an OnlineServerFinder, re-querying two seconds after each query succeeds or
 * fails. Each discovered server is scored by TryGetServerScore and TryGetMissionScore, and an
 * excellent match launches at once. Otherwise, after ten seconds, the lowest-scoring compatible
 * server is joined, or, if there is none, the player hosts a public game with bots on a preferred
 * mission.
 */
using System;
using System.Linq;
using FinalDays.Client.Services.Network;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Helpers;
using FinalDays.Common;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Models.Screens
{
    class MatchmakingMenuScreen : MenuScreen
    {
        private readonly GameOptionsMenuProvider _gameOptionsMenuProvider;

        private OnlineServerFinder _serverFinder;
        private PanelScreen _panel;

        /// <summary>
        /// Update returns early while this is NotStarted, so _panel and _serverFinder only need to
        /// exist once FindGame has moved the state on.
        /// </summary>
        private SearchStateType _searchState = SearchStateType.NotStarted;
        /// <summary>
        /// Null means a query is in flight: the lifted comparison DateTime.Now &gt;= null is false,
        /// so Update issues no new query until a success or failure handler sets a time.
        /// </summary>
        private DateTime? _nextQueryAt = null;
        private DateTime _timeOutAt;
        /// <summary>
        /// Set either by the early accept in OnDiscoveryReceived or by FindBestServer at timeout;
        /// null when Launching is reached means the player hosts instead of joining.
        /// </summary>
        private ServerDetail _preferredServer = null;

        private const string FindingBaseMessage = "Finding game...";
        /// <summary>
        /// Seconds; passed to AddSeconds in FindGame.
        /// </summary>
        private const double TimeoutDuration = 10;

        public MatchmakingMenuScreen(bool willStartFind = false)
            : base("Matchmaking")
        {
            // The provider is bound to this screen, adds its mode entries at the point where
            // AddModeMenuEntries is called, and supplies SelectedMode, SelectedMission and
            // SelectedDifficulty for scoring, hosting and saving.
            _gameOptionsMenuProvider = GameOptionsMenuProvider.CreateMatchmaking(this);

            var findGameMenuEntry = new MenuEntry("Find Game")
                {
                    Scale = 1.5f
                };
            findGameMenuEntry.Selected += FindGameMenuEntrySelected;

            var backMenuEntry = new MenuEntry("Back");
            backMenuEntry.Selected += OnCancel;
            

            // Entries
            AddMenuEntry(new MenuEntry("[ Preferred Options ]") { Enabled = false });
            // Called between the disabled header and the spacer, so the mode entries appear
            // directly under "[ Preferred Options ]".
            _gameOptionsMenuProvider.AddModeMenuEntries();
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(findGameMenuEntry);
            AddMenuEntry(new SpacerMenuEntry(0.5f));
            AddMenuEntry(backMenuEntry);

            // FindGame adds a panel through ScreenManager, so the constructor only marks the state
            // and the first Update starts the search.
            if (willStartFind)
            {
                _searchState = SearchStateType.WaitingToStart;
            }
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // Saved before the base cancel so the chosen options persist even if the player leaves
            // without searching.
            SaveSettings();

            base.OnCancel(playerIndex);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (_searchState == SearchStateType.WaitingToStart)
            {
                // FindGame sets the state to Searching and creates _panel within this frame, so
                // the code below can use the panel immediately.
                FindGame();
            }

            if (_searchState == SearchStateType.NotStarted)
            {
                return;
            }

            // Two and a half bars per remaining second plus three, clamped at zero: with 10 s
            // left, ceil(25) + 3 = 28 bars; at timeout 3 bars; 1.3 s past, ceil(-3.25) + 3 = 0
            // bars.
            var numDots = Math.Max((int)Math.Ceiling((_timeOutAt - System.DateTime.Now).TotalSeconds * 2.5) + 3, 0);

            _panel.SetMessage(FindingBaseMessage + "\n" + new string('|', numDots));

            // Only a search still in progress times out; if a discovery already switched to
            // Launching, this is skipped and its chosen server is kept.
            if (_searchState == SearchStateType.Searching && DateTime.Now >= _timeOutAt)
            {
                _preferredServer = FindBestServer();
                _searchState = SearchStateType.Launching;
            }

            // Handled exactly once: the state becomes Done right after, and Done returns below
            // before any further query or finder update.
            if (_searchState == SearchStateType.Launching)
            {
                if (_preferredServer != null)
                {
                    JoinServer(_preferredServer);
                }
                else
                {
                    HostGame();
                }

                _searchState = SearchStateType.Done;
            }

            if (_searchState == SearchStateType.Done)
            {
                return;
            }

            // Reached only while Searching; a pending query keeps _nextQueryAt null, so queries
            // never overlap.
            if (DateTime.Now >= _nextQueryAt)
            {
                Query();
            }

            _serverFinder?.Update();
        }

        private void FindGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            FindGame();
        }

        private void FindGame()
        {
            // Saving first means a search started from willStartFind also persists the current
            // options.
            SaveSettings();

            _searchState = SearchStateType.Searching;
            // Each call restarts the 10 s window from now.
            _timeOutAt = System.DateTime.Now.AddSeconds(TimeoutDuration);

            _panel = new PanelScreen(FindingBaseMessage, false);
            ScreenManager.AddScreen(_panel, null);

            _serverFinder = new OnlineServerFinder();
            // Handlers are attached before the first Query so its results reach this screen.
            _serverFinder.QuerySucceeded += OnQuerySucceeded;
            _serverFinder.QueryFailed += OnQueryFailed;
            _serverFinder.DiscoveryReceived += OnDiscoveryReceived;

            Query();
        }

        private void Query()
        {
            _nextQueryAt = null;
            _serverFinder.QueryForServers();
        }

        private void OnQuerySucceeded(object sender, EventArgs e)
        {
            // Success and failure both schedule the next query two seconds out, so a failed query
            // is retried at the same rate.
            _nextQueryAt = DateTime.Now.AddSeconds(2);
        }

        private void OnQueryFailed(object sender, EventArgs e)
        {
            _nextQueryAt = DateTime.Now.AddSeconds(2);
        }

        private void OnDiscoveryReceived(object sender, ServerDetail serverDetail)
        {
            // Discoveries arriving after launching has been decided are ignored, so a late reply
            // cannot replace _preferredServer.
            if (_searchState != SearchStateType.Searching) return;

            int score;
            int missionScore;
            var isCompatible = TryGetServerScore(serverDetail, out score, out missionScore);

            Logger.Instance.Debug($"Matchmaking({isCompatible}, {score}, {missionScore}): " +
                $"{serverDetail.FullAddress}, v{serverDetail.ProtocolVersion} {(serverDetail.IsDemo ? "demo" : "full")}, {serverDetail.Ping} ms, " +
                $"{serverDetail.ConnectedPlayers}/{serverDetail.MaxPlayers} players w/ {serverDetail.Bots} bots, " +
                $"{serverDetail.FullMissionName}, {serverDetail.GameMode}, {serverDetail.Difficulty}, {serverDetail.Level}");
            // Stricter than the general scoring: for example ping 60, score 8 and missionScore 2
            // launches on the next Update, while servers with ping 70 to 149 can still win later
            // through FindBestServer.
            if (isCompatible && serverDetail.Ping < 70 && score < 10 && missionScore < 4)
            {
                _preferredServer = serverDetail;
                _searchState = SearchStateType.Launching;
            }
        }

        private void JoinServer(ServerDetail serverDetail)
        {
            // Joining needs only the address and port; mission and difficulty come from the
            // server.
            var gameStartOptions = new GameStartOptions
            {
                ServerAddress = serverDetail.HostAddress,
                ServerPort = serverDetail.Port,
                DidUseMatchmaking = true
            };
            LoadingScreen.Load(ScreenManager, false, ControllingPlayer, new GameplayScreen(gameStartOptions));
        }

        private void HostGame()
        {
            var gameStartOptions = new GameStartOptions
            {
                IsHosting = true,
                ServerMaxPlayers = 8,
                Visibility = ServerVisibilityType.Public,

                DidUseMatchmaking = true,

                Bots = -1,
                DoBotsSpawnWithoutOthers = true,
                AreBotsAllLeaders = true,
            };
            int startLevel;
            // The start level comes back through the out parameter alongside the chosen mission.
            var mission = GetPreferredMission(out startLevel);

            gameStartOptions.Mission = mission;
            gameStartOptions.Difficulty = _gameOptionsMenuProvider.SelectedDifficulty;
            gameStartOptions.StartLevel = startLevel;

            // The hosted mission, difficulty and start level are also written to the server
            // options in GameOptions.
            GameOptions.ServerMission = mission.LongName;
            GameOptions.ServerDifficulty = _gameOptionsMenuProvider.SelectedDifficulty;
            GameOptions.ServerStartLevel = startLevel;

            LoadingScreen.Load(ScreenManager, false, ControllingPlayer, new GameplayScreen(gameStartOptions));
        }

        private MissionDetail GetPreferredMission(out int startLevel)
        {
            var mission = GetPreferredMission();
            var difficulty = _gameOptionsMenuProvider.SelectedDifficulty;

            // A mission already finished at this difficulty restarts at level 0; otherwise the
            // game resumes at the highest level reached.
            startLevel = LevelsProvider.HasFinished(mission, difficulty)
                ? 0
                : LevelsProvider.GetMaxLevel(mission, difficulty);
            return mission;
        }

        private MissionDetail GetPreferredMission()
        {
            var mission = _gameOptionsMenuProvider.SelectedMission;
            // A specific mission chosen in the menu always wins; the rules below apply only when
            // the mission is Any.
            if (mission.ModeType != GameModeType.Any)
            {
                return mission;
            }
            var mode = _gameOptionsMenuProvider.SelectedMode;
            var difficulty = _gameOptionsMenuProvider.SelectedDifficulty;

            // SP has priority if we haven't finished it yet
            if (mode == GameModeType.Campaign || mode == GameModeType.Any)
            {
                // Takes the first campaign mission, in MissionDetails order, that is not yet
                // finished at the selected difficulty.
                var singleMissionNotFinished = MissionDetails.Missions.Where(md => md.ModeType == GameModeType.Campaign).FirstOrDefault(md => !LevelsProvider.HasFinished(md, difficulty));
                if (singleMissionNotFinished != null)
                {
                    return singleMissionNotFinished;
                }
            }

            // Play completely random single player mission if selected
            if (mode == GameModeType.Campaign)
            {
                // Ordering by a random key picks a uniformly shuffled campaign mission once all
                // are finished.
                return MissionDetails.Missions.Where(md => md.ModeType == GameModeType.Campaign).OrderBy(md => MyRandom.Instance.Next()).First();
            }

            // Otherwise, play beyond the state of the hosting player
            return
                MissionDetails.Missions.Where(md => md.ModeType != GameModeType.Campaign && (mode == GameModeType.Any || md.ModeType == mode)).
                    OrderBy(md => LevelsProvider.GetMaxLevel(md, difficulty)).First();
        }

        /// <summary>
        /// Computes a score for the server, lower is better.
        /// Returns false if the server is not compatible.
        /// </summary>
        private bool TryGetServerScore(ServerDetail serverDetail, out int score, out int missionScore)
        {
            // Both outputs are zeroed first, so every early false return reports scores of 0.
            score = 0;
            missionScore = 0;

            if (serverDetail.IsDisabled || !serverDetail.HasDiscovered || serverDetail.IpEndPoint == null)
            {
                return false;
            }

            if (!serverDetail.IsCompatible)
            {
                return false;
            }

            // Too far away (ping is relatively imprecise, because it is measured on the master, and thus also depends on position relative to master)
            if (serverDetail.Ping >= 150)
            {
                // We will accept ping >= 70 if the game is otherwise very compatible (see OnDiscoveryReceived for that)
                return false;
            }

            // Empty servers, full servers or single-player servers are not desired
            if (serverDetail.ConnectedPlayers <= 0 || serverDetail.ConnectedPlayers >= serverDetail.MaxPlayers || serverDetail.MaxPlayers < 2)
            {
                return false;
            }

            // Demo servers are always undesired
            if (serverDetail.IsDemo)
            {
                return false;
            }

            // Mission name/mode mismatch is strongly undesired
            if (!TryGetMissionScore(serverDetail, out missionScore))
            {
                return false;
            }
            score += missionScore;

            // A server without a difficulty is rejected here, even though TryGetMissionScore above
            // tolerates a missing one.
            if (!serverDetail.Difficulty.HasValue)
            {
                return false;
            }

            // Difficulty mismatch is undesired
            var diffDiff = Math.Abs(serverDetail.Difficulty.Value - _gameOptionsMenuProvider.SelectedDifficulty);
            // A difference of more than one step rejects the server; one step costs 20, enough on
            // its own to block the early accept.
            if (diffDiff > 1) return false;
            score += diffDiff * 20;

            // Ping penalty starts above 30 ms
            score += Convert.ToInt32(15d * Math.Max(serverDetail.Ping - 30, 0) / 120d);

            // Human players are the connected count minus bots, clamped at zero.
            var playerCount = Math.Max(serverDetail.ConnectedPlayers - serverDetail.Bots, 0);

            // Servers with only bots are less desired
            if (playerCount <= 0)
            {
                score += 10;
            }

            // Servers with few slots for humans are less desired
            var effectiveSlots = Math.Max(serverDetail.MaxPlayers - serverDetail.Bots, 0);
            // Slots left for humans: for MaxPlayers 4 and Bots 2 that is 2, adding 30; 3 slots add
            // 10.
            if (effectiveSlots <= 2)
            {
                score += 30;
            }
            else if (effectiveSlots <= 3)
            {
                score += 10;
            }

            // Slightly favor servers with fewer players
            score += playerCount / 2;

            // Worked example: missionScore 2, equal difficulty, ping 90 gives 15 * 60 / 120 = 7.5,
            // rounded by Convert.ToInt32 to 8, then 4 connected with 1 bot gives 3 humans adding
            // 1, so the score is 11.
            return true;
        }

        /// <summary>
        /// Computes the score of the given mission, based on the
        /// mode, difficulty and level parameters stored within the server.
        /// Returns false if the mission is undesired.
        /// </summary>
        private bool TryGetMissionScore(ServerDetail serverDetail, out int score)
        {
            score = 0;
            // May be null when the server reports no id and its mission name matches no known
            // mission.
            var missionId = GetMissionId(serverDetail);

            // Level prefer lowest level possible
            var maxLevel = string.IsNullOrEmpty(missionId) || !serverDetail.Difficulty.HasValue
                ? 0
                : LevelsProvider.GetMaxLevel(missionId, serverDetail.Difficulty.Value);
            // The score grows with the distance between the server's level and this player's
            // highest level there; for maxLevel 3 and server level 5 that adds 2, and an unknown
            // level adds 4.
            if (serverDetail.Level.HasValue)
            {
                score += Math.Abs(maxLevel - serverDetail.Level.Value);
            }
            else
            {
                score += 4;
            }

            var selectedMission = _gameOptionsMenuProvider.SelectedMission;
            // With a specific mission selected, only the level distance counts and the result is
            // whether the server runs that same mission object; an unknown name yields null and so
            // false.
            if (selectedMission.ModeType != GameModeType.Any)
            {
                var md = MissionDetails.Missions.FirstOrDefault(m => m.LongName == serverDetail.FullMissionName);
                return (object)selectedMission == (object)md;
            }

            // Otherwise missions the player has progressed further in cost more, so the example
            // above totals 2 + 3 = 5 and misses the early accept threshold of 4.
            score += maxLevel;


            var matchmakingMode = _gameOptionsMenuProvider.SelectedMode;
            // With a specific mode selected, servers in any other mode are rejected.
            if (matchmakingMode != GameModeType.Any && matchmakingMode != serverDetail.GameMode) return false;

            return true;
        }

        private string GetMissionId(ServerDetail serverDetail)
        {
            // An id reported by the server is preferred; the long mission name is only a fallback.
            if (!string.IsNullOrEmpty(serverDetail.MissionId))
            {
                return serverDetail.MissionId;
            }
            var md = MissionDetails.Missions.FirstOrDefault(m => m.LongName == serverDetail.FullMissionName);
            return md?.Id;
        }

        private ServerDetail FindBestServer()
        {
            ServerDetail bestServerDetail = null;
            int bestScore = int.MaxValue;
            foreach (var serverDetail in _serverFinder.ServerDetails)
            {
                int currentScore, missionScore;
                var isCompatible = TryGetServerScore(serverDetail, out currentScore, out missionScore);
                // The strict comparison keeps the first of equally scored servers in ServerDetails
                // order; null is returned when none are compatible, which makes Update host
                // instead.
                if (isCompatible && currentScore < bestScore)
                {
                    bestServerDetail = serverDetail;
                    bestScore = currentScore;
                }
            }
            return bestServerDetail;
        }

        private void SaveSettings()
        {
            GameOptions.MatchmakingMode = _gameOptionsMenuProvider.SelectedMode;
            var mission = _gameOptionsMenuProvider.SelectedMission;
            // An empty map is stored when the mission is Any.
            GameOptions.MatchmakingMap = mission.ModeType != GameModeType.Any ? mission.LongName : "";
            GameOptions.ServerDifficulty = _gameOptionsMenuProvider.SelectedDifficulty;
        }

        private enum SearchStateType
        {
            /// <summary>
            /// Initial state; nothing beyond the base menu runs until a search begins.
            /// </summary>
            NotStarted,
            /// <summary>
            /// Searching (waiting for servers)
            /// </summary>
            Searching,
            /// <summary>
            /// Launching game (either host or joining)
            /// </summary>
            Launching,
            /// <summary>
            /// Done (game was launched)
            /// </summary>
            Done,
            /// <summary>
            /// Game was launched from arg or world map and is just waiting for the first screen update
            /// </summary>
            WaitingToStart,
        }
    }
}
