/*
 * Wraps the Steamworks API for the game client: loading and starting Steam, rich presence, the
 * auth session ticket, the overlay, gamepad text input, stats and achievements, and waiting on
 * async Steam call results. Init must succeed before the other calls. After that, Update must be
 * called regularly, because SteamAPI.RunCallbacks inside it is what runs the handlers registered
 * in Init and completes GetResultAsync tasks. Stat and achievement changes only mark dirty flags,
 * and Update or Shutdown later writes them to Steam in one StoreStats call. Shutdown undoes as
 * much of Init as actually completed, using two flags that mark how far Init got.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using FinalDays.Client.Steam;
using FinalDays.Client.Services.Score;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.Logging;
using TaskScheduler;

namespace FinalDays.Client
{
    static class SteamApiHelper
    {
        /// <summary>
        /// Set as soon as SteamAPI.Init succeeds. Update, Shutdown and a repeat call to Init test
        /// this flag, so the native API is still shut down even if later setup fails.
        /// </summary>
        static bool _wasApiInitialised;
        /// <summary>
        /// Set only at the end of a fully successful Init. Shutdown flushes stats, shuts down the
        /// helpers and unregisters callbacks only when this is true, because otherwise those
        /// objects may never have been created.
        /// </summary>
        static bool _isInitialised;

        /// <summary>
        /// The callback objects are kept in fields so they stay referenced for the life of the
        /// session and so Shutdown can unregister each one.
        /// </summary>
        static Steamworks.Callback<Steamworks.GameOverlayActivated_t>? _gameOverlayActivated;
        static Steamworks.Callback<Steamworks.GamepadTextInputDismissed_t>? _gamepadTextInputDismissed;
        static Steamworks.Callback<Steamworks.GameRichPresenceJoinRequested_t>? _joinRequested;
        static Steamworks.Callback<Steamworks.GameServerChangeRequested_t>? _serverChangeRequested;
        static Steamworks.Callback<Steamworks.GetAuthSessionTicketResponse_t>? _getAuthSessionTicketResponse;
        static Steamworks.Callback<Steamworks.PersonaStateChange_t>? _personaStateChange;
        static Steamworks.Callback<Steamworks.UserStatsReceived_t>? _userStatsReceived;
        static Steamworks.Callback<Steamworks.UserStatsStored_t>? _userStatsStored;
        static Steamworks.Callback<Steamworks.UserAchievementStored_t>? _userAchievementStored;
        static Steamworks.Callback<Steamworks.UserStatsUnloaded_t>? _userStatsUnloaded;

        /// <summary>
        /// The dirty flags record changes accepted by SteamUserStats but not yet passed to
        /// StoreStats. Update decides from them, together with _statsLastStoredAt, when to store.
        /// </summary>
        static bool _areStatsDirty;
        static bool _areAchievementsDirty;
        static long _statsLastStoredAt;

        /// <summary>
        /// Holds the current auth session ticket, or Invalid when there is none. CreateAuthTicket
        /// refuses to make a second ticket while this is valid.
        /// </summary>
        static Steamworks.HAuthTicket _authTicketHandle = Steamworks.HAuthTicket.Invalid;


        public static ulong SteamId { get; private set; }
        public static string? PersonaName { get; private set; }
        public static bool IsOverlayActive { get; private set; }
        public static bool HasAuthTicket => _authTicketHandle != Steamworks.HAuthTicket.Invalid;
        public static bool IsInBigPictureMode { get; private set; }

        public static event EventHandler<string>? ServerJoinRequested;
        public static event EventHandler<string>? GamepadTextInputDismissed;
        public static event EventHandler<Steamworks.PersonaStateChange_t>? PersonaStateChanged;

        /// <summary>
        /// Returns true only when Steam is fully set up. On every false path after the libraries
        /// load, Shutdown has already been called. Calling Init again after a success logs a
        /// warning and returns true without doing anything.
        /// </summary>
        public static bool Init()
        {
            Logger.Instance.Info("Initialising Steam API...");

            if(_wasApiInitialised)
            {
                Logger.Instance.Warn("Steam API already initialised!");
                return true;
            }

            if(!FinalDays.Common.Helpers.SteamLibraryHelper.LoadLibraries())
            {
                ShowFailedPrompt();
                return false;
            }

            // When this returns true, Steam will relaunch the game itself. This process tears down
            // what it loaded and returns false so the caller can exit.
            if(Steamworks.SteamAPI.RestartAppIfNecessary(FinalDays.Common.Helpers.SteamAppIdHelper.AppId))
            {
                Logger.Instance.Warn("Application was not started via Steam, restarting via Steam...");
                Shutdown();
                return false;
            }

            if(!Steamworks.SteamAPI.Init())
            {
                Logger.Instance.Error("Failed to initialise Steam API!");
                Shutdown();
                ShowFailedPrompt();
                return false;
            }

            _wasApiInitialised = true;

            // A match only sets the global IsNonGenuine option; initialisation carries on.
            if(IsSmartSteamEmuLoaded())
            {
                Logger.Instance.Debug("Listen... you smell something?");
                FinalDays.Common.Helpers.GlobalOptions.IsNonGenuine = true;
            }

            // Compares the app ID Steam reports with the expected one. On a mismatch the API is
            // shut down and Init fails.
            Steamworks.AppId_t appId = Steamworks.SteamUtils.GetAppID();
            if(appId != FinalDays.Common.Helpers.SteamAppIdHelper.AppId)
            {
                Logger.Instance.Error($"Steam returned incorrect app ID! {appId}");
                Shutdown();
                ShowFailedPrompt();
                return false;
            }

            Logger.Instance.Debug("Steam App ID: " + appId);

            // Each Create call hooks a handler below into Steam's callback dispatch. The handlers
            // run later, from RunCallbacks in Update.
            _gameOverlayActivated = Steamworks.Callback<Steamworks.GameOverlayActivated_t>.Create(
                OnGameOverlayActivated);
            _gamepadTextInputDismissed = Steamworks.Callback<Steamworks.GamepadTextInputDismissed_t>.Create(
                OnGamepadTextInputDismissed);
            _joinRequested = Steamworks.Callback<Steamworks.GameRichPresenceJoinRequested_t>.Create(
                OnJoinRequested);
            _serverChangeRequested = Steamworks.Callback<Steamworks.GameServerChangeRequested_t>.Create(
                OnServerChangeRequested);
            _getAuthSessionTicketResponse = Steamworks.Callback<Steamworks.GetAuthSessionTicketResponse_t>.Create(
                OnGetAuthSessionTicketResponse);
            _personaStateChange = Steamworks.Callback<Steamworks.PersonaStateChange_t>.Create(
                OnPersonaStateChange);
            _userStatsReceived = Steamworks.Callback<Steamworks.UserStatsReceived_t>.Create(
                OnUserStatsReceived);
            _userStatsStored = Steamworks.Callback<Steamworks.UserStatsStored_t>.Create(
                OnUserStatsStored);
            _userAchievementStored = Steamworks.Callback<Steamworks.UserAchievementStored_t>.Create(
                OnUserAchievementStored);
            _userStatsUnloaded = Steamworks.Callback<Steamworks.UserStatsUnloaded_t>.Create(
                OnUserStatsUnloaded);

            // Sets the default "status" rich presence value, then sets "steam_display" to the
            // "#Status" token.
            ResetFriendStatus();
            Steamworks.SteamFriends.SetRichPresence("steam_display", "#Status");

            SteamId = Steamworks.SteamUser.GetSteamID().m_SteamID;
            PersonaName = Steamworks.SteamFriends.GetPersonaName();
            Logger.LogSensitiveValues(LogLevel.Debug, "Steam User ID: {0}", SteamId);
            Logger.LogSensitiveValues(LogLevel.Debug, "Steam Persona Name: {0}", PersonaName);

            // Source: https://partner.steamgames.com/doc/features/bigpicture#running
            string? steamTenfoot = Environment.GetEnvironmentVariable("SteamTenfoot");
            // Big Picture is assumed when SteamTenfoot is set to anything other than "0". For
            // example, "1" gives true, while an unset variable or "0" gives false.
            IsInBigPictureMode = steamTenfoot != null && steamTenfoot != "0";
            Logger.Instance.Info($"Steam Big Picture mode enabled: {IsInBigPictureMode} (SteamTenFoot = {(steamTenfoot != null ? $"\"{steamTenfoot}\"" : "null")})");

            SteamControllerHelper.Initialise();
            SteamLeaderboardHelper.Initialise();

            // Stats are requested last, just before _isInitialised is set. The OnUserStatsReceived
            // handler only logs the answer.
            InitialiseStats();

            _isInitialised = true;
            Logger.Instance.Info("Steam API successfully initialised.");

            return true;
        }

        /// <summary>
        /// Scans every module loaded into the current process and stops at the first one that
        /// IsSmartSteamEmuModule flags.
        /// </summary>
        static bool IsSmartSteamEmuLoaded()
        {
            foreach(ProcessModule module in Process.GetCurrentProcess().Modules)
            {
                if(IsSmartSteamEmuModule(module))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// The checks run from cheapest to most expensive: the file name (a case-sensitive match),
        /// then the module name, then the version resource fields (case-insensitive). If the
        /// version info cannot be read because of FileNotFoundException, the module counts as not
        /// matching.
        /// </summary>
        static bool IsSmartSteamEmuModule(ProcessModule module)
        {
            if(Path.GetFileName(module.FileName).Contains("SmartSteamEmu"))
                return true;

            if(module.ModuleName.ContainsIgnoreCase("SmartSteamEmu"))
                return true;

            FileVersionInfo fileVersionInfo;
            try
            {
                fileVersionInfo = module.FileVersionInfo;
            }
            catch(FileNotFoundException)
            {
                return false;
            }

            if(fileVersionInfo.OriginalFilename.ContainsIgnoreCase("SmartSteamEmu"))
                return true;

            if(fileVersionInfo.InternalName.ContainsIgnoreCase("SmartSteamEmu"))
                return true;

            if(fileVersionInfo.ProductName.ContainsIgnoreCase("SmartSteamEmu"))
                return true;

            return false;
        }

        static void InitialiseStats()
        {
            Logger.Instance.Debug("Steam: Initiate request for current user stats");

            if(!Steamworks.SteamUserStats.RequestCurrentStats())
            {
                Logger.Instance.Error("Failed to request current user stats from Steam!");
            }

            // Starting the timestamp here means the first stats-only store waits five minutes from
            // startup, not from the first change.
            _statsLastStoredAt = Common.Helpers.RoughTimerHelper.GetTimestamp();
        }

        /// <summary>
        /// Starts fileName from the current directory as a separate process by running it through a
        /// one-off Windows Task Scheduler task. The task has no logon user and no time limit, and
        /// it is deleted before this method returns or throws. A failed run throws a Win32Exception
        /// built from the task's result code; a task that never reaches Running within three
        /// seconds throws a TimeoutException.
        /// </summary>
        public static void LaunchDetachedProcess(string fileName, string arguments)
        {
            Logger.Instance.Debug("Launching via task scheduler: " + fileName + " " + arguments);

            string workingDirectory = Environment.CurrentDirectory;
            // The GUID in "N" format is 32 hex digits with no dashes, so each call registers its
            // own task name and never overwrites another launch.
            string taskPath = "FinalDaysServer_" + Guid.NewGuid().ToString("N");
            ITaskService taskSvc = (ITaskService)new TaskScheduler.TaskScheduler();
            taskSvc.Connect();
            ITaskDefinition newTask = taskSvc.NewTask(0);
            newTask.RegistrationInfo.Description = "Temporary task to launch the Final Days dedicated server as a separate process. If you can see this, it wasn't cleaned up correctly and is safe to delete.";
            newTask.RegistrationInfo.Author = "Example Studio";
            newTask.Settings.Priority = 4; // Normal priority
            newTask.Settings.ExecutionTimeLimit = null; // Omit for no limit
            // An exec action runs the file given as an absolute path under the current directory,
            // with that directory as its working directory.
            IExecAction action = (IExecAction)newTask.Actions.Create(_TASK_ACTION_TYPE.TASK_ACTION_EXEC);
            action.Path = Path.Combine(workingDirectory, fileName);
            action.Arguments = arguments;
            action.WorkingDirectory = workingDirectory;
            ITaskFolder folder = taskSvc.GetFolder("\\");
            IRegisteredTask regTask = folder.RegisterTaskDefinition(
                taskPath,
                newTask,
                (int)_TASK_CREATION.TASK_CREATE_OR_UPDATE,
                null, // no user
                null, // no password
                _TASK_LOGON_TYPE.TASK_LOGON_NONE);
            // TASK_RUN_IGNORE_CONSTRAINTS runs the task straight away, whatever conditions are set
            // in its settings.
            regTask.RunEx(
                null, // no params
                (int)_TASK_RUN_FLAGS.TASK_RUN_IGNORE_CONSTRAINTS,
                0, // no session Id
                null); // no user
            // LastTaskResult is an HRESULT-style code, where a negative value means failure. A
            // Win32Exception is built from it either way so that the log shows its message, but
            // the exception is only kept for throwing when the code is negative.
            int runTaskResult = regTask.LastTaskResult;
            Exception ex = new Win32Exception(runTaskResult);
            Logger.Instance.Debug((runTaskResult < 0 ? "Failed to run task!" : "Successfully run task") + $" (0x{runTaskResult:x8}: {ex.Message})");

            if(runTaskResult >= 0)
            {
                ex = null!;
                // Wait a bit for the task to start
                _TASK_STATE state = regTask.State;
                Logger.Instance.Debug("Task state: " + state);
                if(state != _TASK_STATE.TASK_STATE_RUNNING)
                {
                    Logger.Instance.Debug("Waiting for task to start running");
                    DateTime endWaitTime = DateTime.UtcNow.AddSeconds(3.0);

                    // Re-reads State with no delay until it reports Running or the three-second
                    // deadline passes.
                    do
                    {
                        state = regTask.State;
                    }
                    while(state != _TASK_STATE.TASK_STATE_RUNNING && DateTime.UtcNow < endWaitTime);

                    if(state != _TASK_STATE.TASK_STATE_RUNNING)
                    {
                        // It didn't start properly...?
                        Logger.Instance.Debug($"Timed out waiting for task to start running! (State: {state})");
                        ex = new TimeoutException("Timed out waiting for the task to start running!");
                    }
                }
            }

            // Remove created task
            Logger.Instance.Debug("Deleting temp task");
            // The task is deleted on both the success path and the failure path handled above. The
            // launched process is not tied to the task's registration.
            folder.DeleteTask(taskPath, 0);

            if(ex != null)
                throw ex;
        }

        static void ShowFailedPrompt()
        {
            Logger.Instance.Error("Steam Init Failed: Failed to initialise Steam integration!");
        }

        /// <summary>
        /// Does nothing until Init has got past SteamAPI.Init. Stats-only changes are stored at
        /// most every 300 seconds after the last store, while achievement changes are stored once 1
        /// second has passed. StoreStats clears both flags, so an achievement also flushes any
        /// pending stats. For example: a stat changed 10 s after a store waits until 300 s, but an
        /// achievement set at 120 s triggers a store on the next Update, and that store includes
        /// the stat.
        /// </summary>
        public static void Update()
        {
            if(!_wasApiInitialised)
                return;

            Steamworks.SteamAPI.RunCallbacks();
            SteamControllerHelper.Update();

            if(_areStatsDirty || _areAchievementsDirty)
            {
                double secondsSinceLastStore = Common.Helpers.RoughTimerHelper.GetSecondsElapsedSince(_statsLastStoredAt);
                if((_areStatsDirty && secondsSinceLastStore >= 5f * 60f) || (_areAchievementsDirty && secondsSinceLastStore >= 1f))
                    StoreStats();
            }
        }

        /// <summary>
        /// The "+connect address:port" value is the string that a friend's client receives in
        /// GameRichPresenceJoinRequested. OnJoinRequested passes it on through ServerJoinRequested.
        /// The address goes through LogSensitiveValues, but the port is written into the log
        /// template as plain text.
        /// </summary>
        public static void SetFriendConnect(string address, int port)
        {
            Logger.LogSensitiveValues(LogLevel.Info, $"Steam->SetFriendConnect: {{0}}:{port}", address);
            Steamworks.SteamFriends.SetRichPresence("connect", $"+connect {address}:{port}");
        }

        public static void ClearFriendConnect()
        {
            Logger.Instance.Debug("Steam->ClearFriendConnect");
            // Setting a rich presence key to an empty string removes it, so friends are no longer
            // offered a join.
            Steamworks.SteamFriends.SetRichPresence("connect", "");
        }

        public static void SetFriendStatus(string message)
        {
            Logger.Instance.Debug("Steam->SetFriendStatus: " + message);
            Steamworks.SteamFriends.SetRichPresence("status", message);
        }

        public static void ResetFriendStatus()
        {
            Logger.Instance.Debug("Steam->ResetFriendStatus");
            Steamworks.SteamFriends.SetRichPresence("status", "Not currently playing");
        }

        public static void SetFriendGroupId(string id)
        {
            Logger.Instance.Debug("Steam->SetFriendGroupId: " + id);
            Steamworks.SteamFriends.SetRichPresence("steam_player_group", id);
        }

        public static void SetFriendGroupSize(int size)
        {
            Logger.Instance.Debug($"Steam->SetFriendGroupSize: {size}");
            Steamworks.SteamFriends.SetRichPresence("steam_player_group_size", size.ToString());
        }

        /// <summary>
        /// Both group keys are cleared together, so the group size is not left behind without a
        /// group ID.
        /// </summary>
        public static void ClearFriendGroup()
        {
            Logger.Instance.Debug("Steam->ClearFriendGroup");
            Steamworks.SteamFriends.SetRichPresence("steam_player_group", "");
            Steamworks.SteamFriends.SetRichPresence("steam_player_group_size", "");
        }

        /// <summary>
        /// Only one ticket may exist at a time, and CancelAuthTicket must be called before creating
        /// another. The 1024-byte buffer is trimmed to the length Steam reports; for example, a
        /// length of 240 returns a 240-byte array. Returns null when Steam gives an invalid handle
        /// or a zero length.
        /// </summary>
        public static byte[] CreateAuthTicket()
        {
            Logger.Instance.Debug("Steam->CreateAuthTicket");

            if(HasAuthTicket)
                throw new Exception("Steam auth ticket already created!");

            byte[] ticketData = new byte[1024];

            uint length;
            _authTicketHandle = Steamworks.SteamUser.GetAuthSessionTicket(ticketData, ticketData.Length, out length);
            Logger.Instance.Debug($"SteamUser.GetAuthSessionTicket: handle={_authTicketHandle}, length={length}");

            if(_authTicketHandle == Steamworks.HAuthTicket.Invalid || length == 0)
            {
                Logger.Instance.Warn("Steam: Failed to create auth session ticket!");
                return null!;
            }

            if(length < ticketData.Length)
                Array.Resize(ref ticketData, (int)length);

            return ticketData;
        }

        /// <summary>
        /// Only logs Steam's asynchronous confirmation for the ticket. CreateAuthTicket returns
        /// before this arrives.
        /// </summary>
        static void OnGetAuthSessionTicketResponse(Steamworks.GetAuthSessionTicketResponse_t callback)
        {
            Logger.Instance.Debug($"Steam->GetAuthSessionTicketResponse ({callback.m_hAuthTicket}): {callback.m_eResult}");
        }

        /// <summary>
        /// Does nothing when there is no ticket. The handle is reset to Invalid so that
        /// HasAuthTicket becomes false and a new ticket can be created.
        /// </summary>
        public static void CancelAuthTicket()
        {
            if(!HasAuthTicket)
                return;

            Logger.Instance.Debug($"Steam->Cancel auth ticket: {_authTicketHandle}");

            Steamworks.SteamUser.CancelAuthTicket(_authTicketHandle);
            _authTicketHandle = Steamworks.HAuthTicket.Invalid;
        }

        public static void OpenStorePage()
        {
            Steamworks.SteamFriends.ActivateGameOverlayToStore(
                FinalDays.Common.Helpers.SteamAppIdHelper.FullGameAppId,
                Steamworks.EOverlayToStoreFlag.k_EOverlayToStoreFlag_None
            );
        }

        public static void OpenWebPage(string url)
        {
            Steamworks.SteamFriends.ActivateGameOverlayToWebPage(url);
        }

        public static void OpenAchievementsPage()
        {
            Steamworks.SteamFriends.ActivateGameOverlay("Achievements");
        }

        /// <summary>
        /// Returns only whether Steam showed the keyboard. The entered text arrives later through
        /// the GamepadTextInputDismissed event.
        /// </summary>
        public static bool ShowGamepadTextInput(string description, uint maxLength, string existingText = "", bool isPassword = false)
        {
            bool result = Steamworks.SteamUtils.ShowGamepadTextInput(
                isPassword ? Steamworks.EGamepadTextInputMode.k_EGamepadTextInputModePassword : Steamworks.EGamepadTextInputMode.k_EGamepadTextInputModeNormal,
                Steamworks.EGamepadTextInputLineMode.k_EGamepadTextInputLineModeSingleLine,
                description,
                maxLength,
                existingText
            );
            Logger.Instance.Debug($"SteamUtils.ShowGamepadTextInput = {result}");
            return result;
        }

        /// <summary>
        /// Subscribers get null when the user cancelled or when reading the text failed, and the
        /// entered string otherwise. The text length is read first and passed back to
        /// GetEnteredGamepadTextInput as the buffer size.
        /// </summary>
        static void OnGamepadTextInputDismissed(Steamworks.GamepadTextInputDismissed_t param)
        {
            Logger.LogSensitiveValues(LogLevel.Info, $"Steam->GamepadTextInputDismissed: bSubmitted={param.m_bSubmitted}, unSubmittedText={{0}}", param.m_unSubmittedText);

            if(!param.m_bSubmitted)
            {
                GamepadTextInputDismissed?.Invoke(null, null!);
                return;
            }

            uint length = Steamworks.SteamUtils.GetEnteredGamepadTextLength();
            string enteredText;
            bool result = Steamworks.SteamUtils.GetEnteredGamepadTextInput(out enteredText, length);
            Logger.LogSensitiveValues(LogLevel.Info, $"Entered text: length={length}, result={result}, enteredText={{0}}", enteredText);
            if(!result)
                enteredText = null!;

            GamepadTextInputDismissed?.Invoke(null, enteredText);
        }

        static void OnGameOverlayActivated(Steamworks.GameOverlayActivated_t callback)
        {
            Logger.Instance.Debug($"Steam->GameOverlayActivated: {callback.m_bActive}");
            // m_bActive is a byte in which any non-zero value means the overlay is open.
            IsOverlayActive = callback.m_bActive != 0;

            if(!IsOverlayActive)
            {
                // Only when the overlay closes, InputHandler is told to ignore input presses for a
                // period of 600.
                InputHandler.IgnoreInputPressesFor(600);
            }
        }

        /// <summary>
        /// Accepting a friend's join request and a server change request both raise
        /// ServerJoinRequested, each passing the connect string that Steam supplies.
        /// </summary>
        static void OnJoinRequested(Steamworks.GameRichPresenceJoinRequested_t callback)
        {
            Logger.LogSensitiveValues(LogLevel.Debug, "Steam join requested (friend ID {0}): " + callback.m_rgchConnect, callback.m_steamIDFriend);
            ServerJoinRequested?.Invoke(null, callback.m_rgchConnect);
        }

        static void OnServerChangeRequested(Steamworks.GameServerChangeRequested_t callback)
        {
            Logger.Instance.Info("Steam server change requested: " + callback.m_rgchServer);
            ServerJoinRequested?.Invoke(null, callback.m_rgchServer);
        }

        static void OnPersonaStateChange(Steamworks.PersonaStateChange_t param)
        {
            PersonaStateChanged?.Invoke(null, param);
        }

        static void OnUserStatsReceived(Steamworks.UserStatsReceived_t param)
        {
            Logger.Instance.Debug($"Steam->OnUserStatsReceived: {param.m_eResult}");
        }

        /// <summary>
        /// Only marks stats dirty when Steam accepts the value. The store itself is left to Update
        /// or Shutdown.
        /// </summary>
        public static void SetStat(string name, int value)
        {
            Logger.Instance.Debug($"Steam->SetStat({name}, {value})");

            if(!Steamworks.SteamUserStats.SetStat(name, value))
            {
                Logger.Instance.Error($"Failed to set Steam stat '{name}'!");
                return;
            }

            _areStatsDirty = true;
        }

        public static void IncrementStatAbsolute(string name, int value)
        {
            IncrementStat(name, value, false);
        }

        public static void IncrementStatRelative(string name, int amount)
        {
            IncrementStat(name, amount, true);
        }

        /// <summary>
        /// Absolute mode only ever raises a stat, while relative mode adds to it. For a current
        /// value of 7: absolute 5 is ignored, absolute 9 sets 9, and relative 5 sets 12. Nothing
        /// changes if the current value cannot be read.
        /// </summary>
        static void IncrementStat(string name, int value, bool isRelative)
        {
            int currentValue;
            if(!Steamworks.SteamUserStats.GetStat(name, out currentValue))
            {
                Logger.Instance.Error($"Failed to get existing value of Steam stat '{name}'!");
                return;
            }

            if(isRelative)
            {
                int newValue = currentValue + value;
                SetStat(name, newValue);
            }
            else
            {
                if(currentValue >= value)
                {
                    Logger.Instance.Debug($"Steam->{nameof(IncrementStat)}: New value is not larger than existing ({currentValue})");
                    return;
                }

                SetStat(name, value);
            }
        }

        public static void SetAchievement(string name)
        {
            Logger.Instance.Debug($"Steam->Set achievement: {name}");

            // If the current state cannot be read, the achievement is treated as not yet unlocked
            // and set anyway.
            bool isAlreadyAchieved;
            if(!Steamworks.SteamUserStats.GetAchievement(name, out isAlreadyAchieved))
            {
                Logger.Instance.Warn($"Failed to get Steam achievement '{name}'");
                isAlreadyAchieved = false;
            }
            if(isAlreadyAchieved)
            {
                Logger.Instance.Debug($"Steam: Already achieved '{name}'");
                return;
            }

            if(!Steamworks.SteamUserStats.SetAchievement(name))
            {
                Logger.Instance.Error($"Failed to set Steam achievement '{name}'!");
                return;
            }

            _areAchievementsDirty = true;
        }

        /// <summary>
        /// Clears the dirty flags and restarts the timer even when StoreStats returns false. The
        /// result of the upload arrives later in OnUserStatsStored.
        /// </summary>
        static void StoreStats()
        {
            Logger.Instance.Debug("Steam->StoreStats");

            if(!Steamworks.SteamUserStats.StoreStats())
            {
                Logger.Instance.Error("Failed to store Steam stats!");
            }

            _areStatsDirty = false;
            _areAchievementsDirty = false;
            _statsLastStoredAt = Common.Helpers.RoughTimerHelper.GetTimestamp();
        }

        static void OnUserStatsStored(Steamworks.UserStatsStored_t param)
        {
            Logger.Instance.Debug($"Steam->OnUserStatsStored: {param.m_eResult}");

            if(param.m_eResult != Steamworks.EResult.k_EResultOK)
            {
                Logger.Instance.Error($"Failed to store Steam stats! ({param.m_eResult})");
            }
        }

        static void OnUserAchievementStored(Steamworks.UserAchievementStored_t param)
        {
            Logger.Instance.Debug($"Steam->OnUserAchievementStored: {param.m_rgchAchievementName}");
        }

        static void OnUserStatsUnloaded(Steamworks.UserStatsUnloaded_t param)
        {
            Logger.Instance.Debug("Steam->OnUserStatsUnloaded");
        }

        /// <summary>
        /// Each step is guarded, so this can be called more than once, or after a partial Init. The
        /// server helper is shut down and the native libraries are freed on every call. Pending
        /// stats are flushed, and the helpers and callbacks released, only after a full Init, and
        /// all of this happens before SteamAPI.Shutdown.
        /// </summary>
        public static void Shutdown()
        {
            FinalDays.Server.SteamServerHelper.Shutdown();

            if(_wasApiInitialised)
            {
                Logger.Instance.Info("Shutting down Steam API");

                CancelAuthTicket();

                if(_isInitialised)
                {
                    if(_areStatsDirty || _areAchievementsDirty)
                        StoreStats();

                    SteamLeaderboardHelper.Shutdown();
                    SteamControllerHelper.Shutdown();

                    _gameOverlayActivated!.Unregister();
                    _gamepadTextInputDismissed!.Unregister();
                    _joinRequested!.Unregister();
                    _serverChangeRequested!.Unregister();
                    _getAuthSessionTicketResponse!.Unregister();
                    _personaStateChange!.Unregister();
                    _userStatsReceived!.Unregister();
                    _userStatsStored!.Unregister();
                    _userAchievementStored!.Unregister();
                    _userStatsUnloaded!.Unregister();
                }

                Steamworks.SteamAPI.Shutdown();

                _wasApiInitialised = false;
                _isInitialised = false;
            }

            FinalDays.Common.Helpers.SteamLibraryHelper.FreeLibraries();
        }

        /// <summary>
        /// An extension method that turns a Steam API call handle into a task. The first of two
        /// outcomes wins: the call result arriving, or the timeout, which is used only when
        /// millisecondsTimeout is positive. Any other value waits without limit. The call result is
        /// only delivered from RunCallbacks, so Update must keep running while the task is awaited.
        /// </summary>
        public static async Task<SteamApiCallResult<T>> GetResultAsync<T>(this Steamworks.SteamAPICall_t apiCallHandle, int millisecondsTimeout = -1)
        {
            long start = Common.Helpers.RoughTimerHelper.GetTimestamp();

            var callResult = new Steamworks.CallResult<T>();
            // The GCHandle keeps the CallResult referenced while the method is suspended at the
            // await. It is freed in the finally block.
            var pinnedCallResult = GCHandle.Alloc(callResult);

            var cancellationTokenSource = millisecondsTimeout > 0 ? new CancellationTokenSource(millisecondsTimeout) : null;

            try
            {
                var tcs = new TaskCompletionSource<SteamApiCallResult<T>>();
                callResult.Set(apiCallHandle, (param, ioFailure) =>
                {
                    // TrySetResult makes the real result and the timeout exclusive: whichever
                    // comes second fails and only logs a warning.
                    if(!tcs.TrySetResult(new SteamApiCallResult<T>(param, ioFailure)))
                    {
                        Logger.Instance.Warn($"Steam: {nameof(GetResultAsync)}<{typeof(T).Name}> failed to set result!");
                    }
                });

                cancellationTokenSource?.Token.Register(() =>
                {
                    if(!tcs.TrySetResult(SteamApiCallResult<T>.Timeout))
                    {
                        Logger.Instance.Warn($"Steam: {nameof(GetResultAsync)}<{typeof(T).Name}> failed to timeout!");
                        return;
                    }

                    Logger.Instance.Debug($"Steam: {nameof(GetResultAsync)}<{typeof(T).Name}> timed out! ({millisecondsTimeout}ms timeout)");
                });

                var result = await tcs.Task;

                Logger.Instance.Debug($"Steam: {nameof(GetResultAsync)}<{typeof(T).Name}> took {Common.Helpers.RoughTimerHelper.GetSecondsElapsedSince(start) * 1000f:0}ms");

                return result;
            }
            finally
            {
                // The cleanup runs after either outcome, so the CallResult is disposed and later
                // Steam results for this handle are not delivered.
                cancellationTokenSource?.Dispose();
                callResult.Dispose();
                pinnedCallResult.Free();
            }
        }
    }
}
