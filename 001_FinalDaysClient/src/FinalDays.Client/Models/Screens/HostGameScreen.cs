/*
 * Builds the host and offline-play menu and turns its choices into either an in-process game start
 * or a separately launched dedicated server. The menu entries read and write the shared
 * GameOptions, and the game options provider adds mode and bot entries and applies them before any
 * start. Starting a game may first show a router prompt. StartGame then picks start options by
 * mode and pushes a class select or loading screen. A dedicated-server launch runs on a background
 * task that sets _hasLaunchedServer. Update polls that flag on the game thread, and
 * FinishServerLaunch closes the panel and then reports a failure or exits the client.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    class HostGameScreen : MenuScreen
    {
        /// <summary>
        /// On Windows this file is checked in the current directory before launch; other platforms
        /// check and launch the bare ServerProcessName instead.
        /// </summary>
        const string ServerExe = "FinalDaysServer.exe";
        const string ServerProcessName = "FinalDaysServer";
        /// <summary>
        /// Named mutex whose ownership by another process means a dedicated server is running; see
        /// IsServerRunning.
        /// </summary>
        const string ServerMutexName = "58667048-7de6-483e-9280-dde4ac247324";
        const int GameServerPort = 30205;
        /// <summary>
        /// Player cap for launch-mode starts, which ignore the player's Max Players setting.
        /// </summary>
        const int MaxPlayers = 16;

        /// <summary>
        /// _isLaunching and _isOffline together decide HasHostingOptions, the cancel behavior and
        /// which GameStartOptions StartGame builds.
        /// </summary>
        readonly bool _isLaunching;
        readonly bool _isOffline;

        readonly GameOptionsMenuProvider _gameOptionsMenuProvider;

        readonly OptionMenuEntry _maxPlayersMenuEntry;
        readonly OptionMenuEntry _bandwidthMenuEntry;
        readonly MenuEntry _startDedicatedMenuEntry;

        /// <summary>
        /// _panel and _launchServerFailMessage are written during a dedicated-server launch and
        /// read by FinishServerLaunch; _hasLaunchedServer is set from the background task's
        /// continuation.
        /// </summary>
        PanelScreen _panel;
        string _launchServerFailMessage;
        bool _hasLaunchedServer;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// The hosting entries (game type, max players, bandwidth, dedicated server) appear only in
        /// normal host mode, not when launching or offline.
        /// </summary>
        bool HasHostingOptions => !_isLaunching && !_isOffline;

        public HostGameScreen(bool isLaunching = false, bool isOffline = false)
            : base(isOffline ? "Play Offline" : "Host Game")
        {
            _isLaunching = isLaunching;
            _isOffline = isOffline;

            _gameOptionsMenuProvider = GameOptionsMenuProvider.Create(this);

            // Any stored visibility other than Lan, such as Private, is forced to Public, because
            // the game type entry only toggles between Public and Lan.
            if (GameOptions.ServerGameType != ServerVisibilityType.Lan)
            {
                GameOptions.ServerGameType = ServerVisibilityType.Public;
            }

            OptionMenuEntry gameTypeEntry = new OptionMenuEntry(
                "Game Type: ",
                () => GameOptions.ServerGameType.ToString());
            gameTypeEntry.OptionChanged += GameTypeMenuEntryChanged;

            _maxPlayersMenuEntry = new OptionMenuEntry(
                "Max Players: ",
                () => GameOptions.ServerMaxPlayers.ToString());
            _maxPlayersMenuEntry.OptionChanged += ChangeMaxPlayers;

            // Disabled, display-only entry that estimates 64 kbps per other player, e.g. 8 players
            // gives (8 - 1) * 64 = 448kbps.
            _bandwidthMenuEntry = new OptionMenuEntry(
                "(Bandwidth Required: ",
                () => $"{(GameOptions.ServerMaxPlayers - 1) * 64}kbps)")
            {
                Enabled = false,
                IsValueCaseSensitive = true,
                Scale = 0.75f,
            };

            MenuEntry startGameMenuEntry = new MenuEntry("Start Game", null)
            {
                Scale = 1.5f,
            };
            // Handlers run in subscription order, so options are saved before
            // StartGameMenuEntrySelected shows the prompt or starts the game.
            startGameMenuEntry.Selected += (sender, e) => GameOptions.Save();
            startGameMenuEntry.Selected += StartGameMenuEntrySelected;

            _startDedicatedMenuEntry = new MenuEntry("Launch Dedicated Server", null);
            _startDedicatedMenuEntry.Selected += StartDedicatedMenuEntrySelected;

            MenuEntry cancelMenuEntry = new MenuEntry(_isLaunching ? "Cancel" : "Back", null);

            // In launch mode the cancel entry applies settings and exits the game rather than
            // leaving this screen.
            if (_isLaunching)
            {
                cancelMenuEntry.Selected += (sender, args) =>
                {
                    _gameOptionsMenuProvider.ApplySettings();
                    ScreenManager.ExitGame();
                };
            }
            else
            {
                cancelMenuEntry.Selected += OnCancel;
            }

            // Sets visibility on the hosting entries before they are added; this works because
            // they are fields already built above.
            SetGameTypeMenuEntryState();
            _gameOptionsMenuProvider.AddModeMenuEntries();
            AddMenuEntry(new SpacerMenuEntry(0.5f));

            // Entries appear in the order they are added: mode entries, spacer, hosting entries,
            // bot entries, spacer, start buttons, spacer, cancel.
            if (HasHostingOptions)
            {
                AddMenuEntry(gameTypeEntry);
                AddMenuEntry(_maxPlayersMenuEntry);
                AddMenuEntry(_bandwidthMenuEntry);
            }

            _gameOptionsMenuProvider.AddBotMenuEntries();

            AddMenuEntry(new SpacerMenuEntry(0.5f));

            AddMenuEntry(startGameMenuEntry);
            if (HasHostingOptions)
            {
                AddMenuEntry(_startDedicatedMenuEntry);
            }

            AddMenuEntry(new SpacerMenuEntry(0.5f));

            AddMenuEntry(cancelMenuEntry);
        }

        protected override void OnCancel(PlayerIndex playerIndex)
        {
            // In launch mode a back/escape cancel is ignored, so only the Cancel entry leaves, and
            // it exits the game.
            if (_isLaunching)
            {
                return;
            }

            _gameOptionsMenuProvider.ApplySettings();
            base.OnCancel(playerIndex);
        }

        void GameTypeMenuEntryChanged(object sender, OptionChangedEventArgs e)
        {
            // Every option navigation flips between Public and Lan; the navigation direction in e
            // is not used.
            GameOptions.ServerGameType = GameOptions.ServerGameType == ServerVisibilityType.Public
                ? ServerVisibilityType.Lan
                : ServerVisibilityType.Public;

            SetGameTypeMenuEntryState();
        }

        void SetGameTypeMenuEntryState()
        {
            // Only Private hides the player, bandwidth and dedicated-server entries; this screen
            // itself only ever sets Public or Lan.
            bool isHosting = GameOptions.ServerGameType != ServerVisibilityType.Private;

            _maxPlayersMenuEntry.Visible = isHosting;
            _bandwidthMenuEntry.Visible = isHosting;
            _startDedicatedMenuEntry.Visible = isHosting;
        }

        void ChangeMaxPlayers(object sender, OptionChangedEventArgs e)
        {
            // Select opens a picker screen; SelectPrevious and every other navigation step the
            // value by one, wrapping within 2 to 16.
            if (e.RequestedNavigation == OptionNavigation.Select)
            {
                var options = new List<MenuOption<int>>(16);

                for (int i = 2; i <= 16; i++)
                {
                    bool isInRange = i <= 16;

                    options.Add(new MenuOption<int>(
                        i,
                        i + (isInRange ? "" : "*"),
                        null,
                        isInRange,
                        false
                    ));

                    // The column break after 10 puts 2 to 10 in the first column (nine entries)
                    // and 11 to 16 in the second.
                    if (i == 10)
                    {
                        options.Add(MenuOption<int>.CreateColumnBreak());
                    }
                }

                // The current value is passed as the preselected option, and the picked value
                // arrives through MaxPlayersSelected.
                var menu = new OptionSelectScreen<int>(
                    "Max Players",
                    options,
                    GameOptions.ServerMaxPlayers
                );
                menu.OptionSelected += MaxPlayersSelected;

                ScreenManager.AddScreen(menu, ControllingPlayer);
            }
            else if (e.RequestedNavigation == OptionNavigation.SelectPrevious)
            {
                GameOptions.ServerMaxPlayers--;

                // Wraps around: 2 stepped down becomes 1, which resets to 16.
                if (GameOptions.ServerMaxPlayers < 2)
                {
                    GameOptions.ServerMaxPlayers = 16;
                }
            }
            else
            {
                GameOptions.ServerMaxPlayers++;

                // Wraps around: 16 stepped up becomes 17, which resets to 2.
                if (GameOptions.ServerMaxPlayers > 16)
                {
                    GameOptions.ServerMaxPlayers = 2;
                }
            }
        }

        void MaxPlayersSelected(object sender, int value)
        {
            GameOptions.ServerMaxPlayers = value;
        }

        void StartGameMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // The port-forwarding prompt appears only for normal public hosting while the prompt
            // is enabled; LAN, offline and launch-mode starts go straight to StartGame.
            if (HasHostingOptions && GameOptions.ServerGameType == ServerVisibilityType.Public && GameOptions.IsPortPromptEnabled)
            {
                var messageBox = MessageBoxScreen.CreateCustom(
                    "For hosting to work, your router needs either:\n" +
                    "   - UPnP (Universal Plug and Play) to be enabled\n" +
                    "OR:\n" +
                    "   - Port " + GameServerPort + " UDP to be forwarded",
                    "OK",
                    "OK (don't show me again)",
                    "Help"
                );

                messageBox.Accepted += delegate(object o, MessageBoxEventArgs args)
                {
                    // Option indexes follow the button order: 0 is OK, 1 is OK with the prompt
                    // disabled and saved, and 2 is Help, which opens the help page and does not
                    // start the game.
                    if (args.OptionIndex == 2)
                    {
                        Program.OpenInGameUrl("https://steamcommunity.com/sharedfiles/filedetails/?id=780950557");
                        return;
                    }

                    if (args.OptionIndex == 1)
                    {
                        GameOptions.IsPortPromptEnabled = false;
                        GameOptions.Save();
                    }

                    StartGame(args.PlayerIndex);
                };

                ScreenManager.AddScreen(messageBox, e.PlayerIndex);
            }
            else
            {
                StartGame(e.PlayerIndex);
            }
        }

        void StartGame(PlayerIndex? playerIndex)
        {
            // An invalid selection makes StartGame return here without building any options.
            if (!_gameOptionsMenuProvider.IsSelectionValid())
            {
                return;
            }

            // Runs before the start options are built from GameOptions and the provider's
            // selections.
            _gameOptionsMenuProvider.ApplySettings();

            GameStartOptions options;
            if (_isLaunching)
            {
                // Launch mode hosts a public but hidden server with the fixed 16-player cap, no
                // UPnP and no port check.
                options = new GameStartOptions
                {
                    IsHosting = true,
                    ServerMaxPlayers = MaxPlayers,
                    Visibility = ServerVisibilityType.Public,
                    IsServerHidden = true,
                    IsUpnpDisabled = true,
                    WillSkipPortCheck = true,
                };
            }
            else if (_isOffline)
            {
                options = GameStartOptions.CreatePrivateGameOptions();
            }
            else
            {
                options = new GameStartOptions
                {
                    IsHosting = true,
                    ServerMaxPlayers = GameOptions.ServerMaxPlayers,
                    Visibility = GameOptions.ServerGameType,
                };
            }

            // All three modes share the mission, difficulty, start level and bots, which are set
            // after the mode-specific options.
            MissionDetail mission = _gameOptionsMenuProvider.SelectedMission;

            options.Mission = mission;
            options.Difficulty = GameOptions.ServerDifficulty;
            options.StartLevel = _gameOptionsMenuProvider.SelectedLevel;
            options.Bots = GameOptions.ServerBots;

            // Missions with class select pass the options to ClassSelectScreen; otherwise the perk
            // type is fixed to Normal and gameplay loads directly.
            if (mission.HasClassSelect)
            {
                ScreenManager.AddScreen(new ClassSelectScreen(options), playerIndex);
            }
            else
            {
                options.PerkType = Common.Models.Perks.PerkType.Normal;
                LoadingScreen.Load(ScreenManager, false, playerIndex, new GameplayScreen(options));
            }
        }

        void StartDedicatedMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // The path is relative, so the platform-specific name is looked up in the process's
            // current directory.
            if (!File.Exists(OperatingSystem.IsWindows() ? ServerExe : ServerProcessName))
            {
                Logger.Instance.Warn("User tried to launch the dedicated server, but it's missing.");
                ScreenManager.AddScreen(MessageBoxScreen.CreateOk("Final Days Dedicated Server (" + ServerExe + ") was not found!\n\nPlease try verifying the game cache (Steam Library > Final Days > Properties > Local Files > Verify Integrity of Game Cache)."), null);
                return;
            }

            // Refuses to start a second server on this machine; a running server is detected
            // through the shared named mutex.
            if (IsServerRunning())
            {
                Logger.Instance.Warn("User tried to launch the dedicated server, but it's already running.");
                ScreenManager.AddScreen(MessageBoxScreen.CreateOk("Final Days Dedicated Server is already running!"), null);
                return;
            }

            // Saved before the panel and background launch; LaunchServer builds its command line
            // from these GameOptions values.
            GameOptions.Save();

            _panel = new PanelScreen("Launching dedicated server", true);
            ScreenManager.AddScreen(_panel, null);

            // The launch runs off the game thread. The continuation sets _hasLaunchedServer
            // whether LaunchServer succeeded or failed, and Update picks it up on a later frame.
            Task.Run(() => LaunchServer(OperatingSystem.IsWindows() ? ServerExe : ServerProcessName))
                .ContinueWith(t => _hasLaunchedServer = true);
        }

        void LaunchServer(string serverExe)
        {
            _gameOptionsMenuProvider.ApplySettings();

            MissionDetail mission = _gameOptionsMenuProvider.SelectedMission;

            // Example: mission DisplayId m, difficulty 2, 8 players, LAN, level 1 and 0 bots give
            // -map "m" -difficulty 2 -players 8 -lan 1 -level 1 -bots 0.
            string args =
                "-map \"" + mission.DisplayId + "\"" +
                $" -difficulty {(int) GameOptions.ServerDifficulty}" +
                $" -players {GameOptions.ServerMaxPlayers}" +
                " -lan " + (GameOptions.ServerGameType == ServerVisibilityType.Lan ? "1" : "0") +
                $" -level {GameOptions.ServerStartLevel}" +
                $" -bots {GameOptions.ServerBots}";

            Logger.Instance.Info("Launching dedicated server with args: " + args);

            try
            {
                SteamApiHelper.LaunchDetachedProcess(serverExe, args);
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Failed to launch dedicated server! Details:\n" + Logger.FormatExceptionForLog(e));
                // The failure text stays here until FinishServerLaunch shows it, once the
                // continuation has flagged completion.
                _launchServerFailMessage = "Failed to launch dedicated server!\n\n" + e.Message;
                return;
            }

            // A started process still counts as a failure if no server process or window shows up.
            if (!MoveServerWindowToForeground())
            {
                _launchServerFailMessage = "Failed to launch dedicated server!\n\nCould not find server process / window.";
                return;
            }

            // Clears any message left by an earlier failed attempt, so FinishServerLaunch treats
            // this launch as a success.
            _launchServerFailMessage = null;
        }

        static bool IsServerRunning()
        {
            // Opens or creates the mutex without taking ownership, then tries a zero-timeout wait.
            using (var server = new Mutex(false, ServerMutexName))
            {
                // Acquiring it means no other holder exists, so it is released at once and no
                // server is reported; failing to acquire it means another process holds it.
                if (server.WaitOne(0, false))
                {
                    server.ReleaseMutex();
                    return false;
                }
            }

            return true;
        }

        static bool MoveServerWindowToForeground()
        {
            Logger.Instance.Debug("Moving server window to foreground");
            if (!OperatingSystem.IsWindows()) return Process.GetProcessesByName(ServerProcessName).Length > 0; // headless server: no window

            IntPtr serverWindowHandle;
            // The window can appear some time after the process starts, so FindServerWindow is
            // polled with no delay until a handle is found or six seconds pass.
            var timeout = DateTime.UtcNow.AddSeconds(6.0);
            do
            {
                serverWindowHandle = FindServerWindow();
            } while (serverWindowHandle == IntPtr.Zero && DateTime.UtcNow < timeout);

            if (serverWindowHandle == IntPtr.Zero)
            {
                Logger.Instance.Warn("Could not find server process / window!");
                return false;
            }

            // The result of SetForegroundWindow is ignored; finding the window is enough to report
            // success.
            SetForegroundWindow(serverWindowHandle);
            return true;
        }

        static IntPtr FindServerWindow()
        {
            // Returns the first matching process that is still running and already has a main
            // window; a zero handle means none has one yet.
            foreach (Process process in Process.GetProcessesByName(ServerProcessName))
            {
                if (!process.HasExited && process.MainWindowHandle != IntPtr.Zero)
                {
                    return process.MainWindowHandle;
                }
            }

            return IntPtr.Zero;
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // The flag is polled every frame, so the launch result is handled on the game thread
            // rather than in the background continuation.
            if (_hasLaunchedServer)
            {
                FinishServerLaunch();
            }
        }

        void FinishServerLaunch()
        {
            // Cleared first so the completion runs only once per launch.
            _hasLaunchedServer = false;
            _panel.ExitScreen();
            _panel = null;

            if (_launchServerFailMessage != null)
            {
                ScreenManager.AddScreen(MessageBoxScreen.CreateOk(_launchServerFailMessage), null);
            }
            else
            {
                // A successful dedicated-server launch closes this client.
                ScreenManager.ExitGame();
            }
        }
    }
}
