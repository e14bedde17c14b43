/*
 * Owns the Steam Controller API lifecycle and the process-wide tables that map game actions to
 * Steam action handles. Initialise starts the API and resolves named action sets and actions into
 * handles, filling the handle arrays, parent arrays and ActionInputType mappings; a missing
 * required name marks the config invalid and shuts the API down again. Update runs per frame: it
 * clears every known controller's connected flag, re-marks the controllers Steam reports, creating
 * a state and registering a SteamControllerActionHandler the first time a handle appears,
 * activates each one's action set and updates it, then calls SetLastStates on those left
 * disconnected. WaitForControllersToBeIdle, used only in Big Picture mode, polls XNA gamepads and
 * Steam controllers for up to five seconds until nothing is pressed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Services.Input;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Steamworks;

namespace FinalDays.Client.Steam
{
    static class SteamControllerHelper
    {
        /// <summary>
        /// Reused buffer passed to GetConnectedControllers each frame; only the first count entries
        /// it reports are read.
        /// </summary>
        static readonly ControllerHandle_t[] _controllerHandles = new ControllerHandle_t[16];

        /// <summary>
        /// Must equal the number of AddAnalogAction calls in InitialiseActions, or initialisation
        /// throws.
        /// </summary>
        const int TotalAnalogActions = 2;

        /// <summary>
        /// Filled by AddAnalogAction at the index InitialiseActions gives it: move is 0 and aim is
        /// 1.
        /// </summary>
        public static readonly ControllerAnalogActionHandle_t[] AnalogActionHandles = new ControllerAnalogActionHandle_t[TotalAnalogActions];

        /// <summary>
        /// Null until InitialiseActions runs to the end, and replaced with a new dictionary on each
        /// full run.
        /// </summary>
        public static Dictionary<ActionInputType, ControllerAnalogActionHandle_t> AnalogActionMappings;

        /// <summary>
        /// Must equal the number of AddDigitalAction calls in InitialiseActions, or initialisation
        /// throws; adding an action means raising this value.
        /// </summary>
        const int TotalDigitalActions = 28;

        /// <summary>
        /// Covers all three action sets in one array; indices 0-13 are in-game, 14-20 spectator and
        /// 21-27 menu.
        /// </summary>
        public static readonly ControllerDigitalActionHandle_t[] DigitalActionHandles = new ControllerDigitalActionHandle_t[TotalDigitalActions];


        /// <summary>
        /// Parallel to the handle arrays: slot i holds the action set that the handle in slot i was
        /// registered under.
        /// </summary>
        public static readonly ControllerActionSetHandle_t[] AnalogActionParents = new ControllerActionSetHandle_t[TotalAnalogActions];

        public static readonly ControllerActionSetHandle_t[] DigitalActionParents = new ControllerActionSetHandle_t[TotalDigitalActions];

        public static Dictionary<ActionInputType, ControllerDigitalActionHandle_t> DigitalActionMappings;


        /// <summary>
        /// Keyed by Steam controller handle. Entries are never removed, so a controller that
        /// reconnects with the same handle keeps its existing state and handler.
        /// </summary>
        private static readonly Dictionary<ControllerHandle_t, SteamControllerState> _controllerStates = new Dictionary<ControllerHandle_t, SteamControllerState>();
        /// <summary>
        /// Each new controller takes the current value and advances it, so the first gets 1000, the
        /// next 1001, and so on.
        /// </summary>
        private static int _currentControllerId = 1000;


        /// <summary>
        /// True only between a successful Initialise and Shutdown; Update and Shutdown do nothing
        /// while it is false.
        /// </summary>
        private static bool _isInitialised;
        /// <summary>
        /// Set by any missing required action set or action during InitialiseActions.
        /// </summary>
        private static bool _isInvalid;


        /// <summary>
        /// Both the pull and click origins of each trigger share one label. The handler looks names
        /// up with the indexer, so every origin the state can report needs an entry here.
        /// </summary>
        public static readonly Dictionary<EControllerActionOrigin, string> OriginLongNames = new Dictionary<EControllerActionOrigin, string>
        {
            [EControllerActionOrigin.k_EControllerActionOrigin_A] = "A",
            [EControllerActionOrigin.k_EControllerActionOrigin_B] = "B",
            [EControllerActionOrigin.k_EControllerActionOrigin_X] = "X",
            [EControllerActionOrigin.k_EControllerActionOrigin_Y] = "Y",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftBumper] = "Left Bumper",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightBumper] = "Right Bumper",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftGrip] = "Left Grip",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightGrip] = "Right Grip",
            [EControllerActionOrigin.k_EControllerActionOrigin_Start] = "Start",
            [EControllerActionOrigin.k_EControllerActionOrigin_Back] = "Back",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_Touch] = "Left Pad Touch",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_Swipe] = "Left Pad",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_Click] = "Left Pad Click",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_DPadNorth] = "Left Pad ↑",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_DPadSouth] = "Left Pad ↓",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_DPadWest] = "Left Pad ←",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_DPadEast] = "Left Pad →",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_Touch] = "Right Pad Touch",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_Swipe] = "Right Pad",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_Click] = "Right Pad Click",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_DPadNorth] = "Right Pad ↑",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_DPadSouth] = "Right Pad ↓",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_DPadWest] = "Right Pad ←",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_DPadEast] = "Right Pad →",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftTrigger_Pull] = "Left Trigger",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftTrigger_Click] = "Left Trigger",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightTrigger_Pull] = "Right Trigger",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightTrigger_Click] = "Right Trigger",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_Move] = "Left Stick",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_Click] = "Left Stick Click",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_DPadNorth] = "Left Stick ↑",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_DPadSouth] = "Left Stick ↓",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_DPadWest] = "Left Stick ←",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_DPadEast] = "Left Stick →",
            [EControllerActionOrigin.k_EControllerActionOrigin_Gyro_Move] = "Gyro",
            [EControllerActionOrigin.k_EControllerActionOrigin_Gyro_Pitch] = "Gyro Pitch",
            [EControllerActionOrigin.k_EControllerActionOrigin_Gyro_Yaw] = "Gyro Yaw",
            [EControllerActionOrigin.k_EControllerActionOrigin_Gyro_Roll] = "Gyro Roll",
        };

        /// <summary>
        /// Same keys as OriginLongNames, with abbreviated labels for tighter UI text.
        /// </summary>
        public static readonly Dictionary<EControllerActionOrigin, string> OriginShortNames = new Dictionary<EControllerActionOrigin, string>
        {
            [EControllerActionOrigin.k_EControllerActionOrigin_A] = "A",
            [EControllerActionOrigin.k_EControllerActionOrigin_B] = "B",
            [EControllerActionOrigin.k_EControllerActionOrigin_X] = "X",
            [EControllerActionOrigin.k_EControllerActionOrigin_Y] = "Y",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftBumper] = "LB",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightBumper] = "RB",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftGrip] = "LG",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightGrip] = "RG",
            [EControllerActionOrigin.k_EControllerActionOrigin_Start] = "Start",
            [EControllerActionOrigin.k_EControllerActionOrigin_Back] = "Back",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_Touch] = "L-Pad Touch",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_Swipe] = "L-Pad",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_Click] = "L-Pad Click",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_DPadNorth] = "L-Pad ↑",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_DPadSouth] = "L-Pad ↓",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_DPadWest] = "L-Pad ←",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftPad_DPadEast] = "L-Pad →",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_Touch] = "R-Pad Touch",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_Swipe] = "R-Pad",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_Click] = "R-Pad Click",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_DPadNorth] = "R-Pad ↑",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_DPadSouth] = "R-Pad ↓",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_DPadWest] = "R-Pad ←",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightPad_DPadEast] = "R-Pad →",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftTrigger_Pull] = "LT",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftTrigger_Click] = "LT",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightTrigger_Pull] = "RT",
            [EControllerActionOrigin.k_EControllerActionOrigin_RightTrigger_Click] = "RT",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_Move] = "LS",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_Click] = "LS Click",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_DPadNorth] = "LS ↑",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_DPadSouth] = "LS ↓",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_DPadWest] = "LS ←",
            [EControllerActionOrigin.k_EControllerActionOrigin_LeftStick_DPadEast] = "LS →",
            [EControllerActionOrigin.k_EControllerActionOrigin_Gyro_Move] = "Gyro",
            [EControllerActionOrigin.k_EControllerActionOrigin_Gyro_Pitch] = "Gyro Pitch",
            [EControllerActionOrigin.k_EControllerActionOrigin_Gyro_Yaw] = "Gyro Yaw",
            [EControllerActionOrigin.k_EControllerActionOrigin_Gyro_Roll] = "Gyro Roll",
        };

        /// <summary>
        /// Calling it again while initialised only logs a warning. If SteamController.Init fails,
        /// the flag stays false and later Update and Shutdown calls do nothing.
        /// </summary>
        public static void Initialise()
        {
            Logger.Instance.Debug("Initialising Steam Controller API...");

            if (_isInitialised)
            {
                Logger.Instance.Warn("Steam Controller API already initialised!");
                return;
            }

            if (!SteamController.Init())
            {
                Logger.Instance.Error("Failed to initialise the Steam Controller API!");
                return;
            }

            InitialiseActions();

            // Set before the invalid check because Shutdown returns early unless the API is marked
            // initialised; in that order an invalid config really does shut the API down.
            _isInitialised = true;

            if (_isInvalid)
            {
                Logger.Instance.Error("Disabling Steam Controller due to a missing/invalid config!");
                Shutdown();
            }
            else
            {
                Logger.Instance.Debug("Steam Controller API successfully initialised.");
            }
        }

        /// <summary>
        /// Resolves every action set and action name into a handle. The shared counter i gives each
        /// action its slot, and the counters are checked against the array sizes at the end.
        /// Missing names are logged and mark the config invalid; a missing in-game set stops here
        /// at once, leaving handles and mappings as they were.
        /// </summary>
        static void InitialiseActions()
        {
            _isInvalid = false;

            ActionSetInGame.Handle = GetActionSetHandle("InGameControls");
            if (_isInvalid)
            {
                return;
            }
            // A missing spectator or menu set marks the config invalid but does not stop the
            // remaining lookups.
            ActionSetSpectator.Handle = GetActionSetHandle("SpectatorControls");
            ActionSetMenu.Handle = GetActionSetHandle("MenuControls");

            int i = 0;
            // Move takes slot 0 and aim slot 1, leaving i at 2, which matches TotalAnalogActions.
            ActionSetInGame.ActionMove = AddAnalogAction("move", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionAim = AddAnalogAction("aim", ActionSetInGame.Handle, i++);
            if (i != AnalogActionHandles.Length)
            {
                throw new Exception("Analog actions handles array has wrong length!");
            }

            // The digital counter restarts at 0 and runs through all three sets in order; 14
            // in-game, 7 spectator and 7 menu actions bring it to 28.
            i = 0;
            ActionSetInGame.ActionFire = AddDigitalAction("fire", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionMelee = AddDigitalAction("melee", ActionSetInGame.Handle, i++);
            // Grenade, drop_ammo, zoom and zoom2 pass ignoreInvalid, so a missing definition is
            // logged with "(ignored)" and does not disable the controller.
            ActionSetInGame.ActionGrenade = AddDigitalAction("grenade", ActionSetInGame.Handle, i++, true);
            ActionSetInGame.ActionReload = AddDigitalAction("reload", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionDropAmmo = AddDigitalAction("drop_ammo", ActionSetInGame.Handle, i++, true);
            ActionSetInGame.ActionUse = AddDigitalAction("use", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionNextWeapon = AddDigitalAction("next_weapon", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionPrevWeapon = AddDigitalAction("prev_weapon", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionLastWeapon = AddDigitalAction("last_weapon", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionScoreboard = AddDigitalAction("scoreboard", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionMenu = AddDigitalAction("menu", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionDialogue = AddDigitalAction("dialogue", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionHelp = AddDigitalAction("help", ActionSetInGame.Handle, i++);
            ActionSetInGame.ActionZoom = AddDigitalAction("zoom", ActionSetInGame.Handle, i++, true);
            ActionSetSpectator.ActionSpawn = AddDigitalAction("spawn", ActionSetSpectator.Handle, i++);
            ActionSetSpectator.ActionNextCamera = AddDigitalAction("next_camera", ActionSetSpectator.Handle, i++);
            ActionSetSpectator.ActionPrevCamera = AddDigitalAction("prev_camera", ActionSetSpectator.Handle, i++);
            ActionSetSpectator.ActionScoreboard = AddDigitalAction("scoreboard2", ActionSetSpectator.Handle, i++);
            ActionSetSpectator.ActionMenu = AddDigitalAction("menu2", ActionSetSpectator.Handle, i++);
            ActionSetSpectator.ActionHelp = AddDigitalAction("help2", ActionSetSpectator.Handle, i++);
            ActionSetSpectator.ActionZoom = AddDigitalAction("zoom2", ActionSetSpectator.Handle, i++, true);
            ActionSetMenu.ActionUp = AddDigitalAction("menu_up", ActionSetMenu.Handle, i++);
            ActionSetMenu.ActionDown = AddDigitalAction("menu_down", ActionSetMenu.Handle, i++);
            ActionSetMenu.ActionLeft = AddDigitalAction("menu_left", ActionSetMenu.Handle, i++);
            ActionSetMenu.ActionRight = AddDigitalAction("menu_right", ActionSetMenu.Handle, i++);
            ActionSetMenu.ActionSelect = AddDigitalAction("menu_select", ActionSetMenu.Handle, i++);
            ActionSetMenu.ActionCancel = AddDigitalAction("menu_cancel", ActionSetMenu.Handle, i++);
            ActionSetMenu.ActionReturn = AddDigitalAction("menu_return", ActionSetMenu.Handle, i++);
            // Checked only after every call has written into the array.
            if (i != DigitalActionHandles.Length)
            {
                throw new Exception("Digital actions handles array has wrong length!");
            }


            // Only move and aim have analog mappings; the handler looks here when an action has no
            // digital entry.
            AnalogActionMappings = new Dictionary<ActionInputType, ControllerAnalogActionHandle_t>
            {
                [ActionInputType.InGameMove] = ActionSetInGame.ActionMove,
                [ActionInputType.InGameAim] = ActionSetInGame.ActionAim
            };


            // One entry per digital action. The handler resolves ActionInputType values through
            // this table, and a value absent from both tables counts as unassigned and never
            // pressed.
            DigitalActionMappings = new Dictionary<ActionInputType, ControllerDigitalActionHandle_t>
            {
                [ActionInputType.InGameFire] = ActionSetInGame.ActionFire,
                [ActionInputType.InGameMelee] = ActionSetInGame.ActionMelee,
                [ActionInputType.InGameGrenade] = ActionSetInGame.ActionGrenade,
                [ActionInputType.InGameReload] = ActionSetInGame.ActionReload,
                [ActionInputType.InGameDropAmmo] = ActionSetInGame.ActionDropAmmo,
                [ActionInputType.InGameUse] = ActionSetInGame.ActionUse,
                [ActionInputType.InGameNextWeapon] = ActionSetInGame.ActionNextWeapon,
                [ActionInputType.InGamePrevWeapon] = ActionSetInGame.ActionPrevWeapon,
                [ActionInputType.InGameLastWeapon] = ActionSetInGame.ActionLastWeapon,
                [ActionInputType.InGameScoreboard] = ActionSetInGame.ActionScoreboard,
                [ActionInputType.InGameMenu] = ActionSetInGame.ActionMenu,
                [ActionInputType.InGameDialogue] = ActionSetInGame.ActionDialogue,
                [ActionInputType.InGameHelp] = ActionSetInGame.ActionHelp,
                [ActionInputType.InGameZoomToggle] = ActionSetInGame.ActionZoom,
                [ActionInputType.SpectatorSpawn] = ActionSetSpectator.ActionSpawn,
                [ActionInputType.SpectatorNextCamera] = ActionSetSpectator.ActionNextCamera,
                [ActionInputType.SpectatorPrevCamera] = ActionSetSpectator.ActionPrevCamera,
                [ActionInputType.SpectatorScoreboard] = ActionSetSpectator.ActionScoreboard,
                [ActionInputType.SpectatorMenu] = ActionSetSpectator.ActionMenu,
                [ActionInputType.SpectatorHelp] = ActionSetSpectator.ActionHelp,
                [ActionInputType.SpectatorZoomToggle] = ActionSetSpectator.ActionZoom,
                [ActionInputType.MenuUp] = ActionSetMenu.ActionUp,
                [ActionInputType.MenuDown] = ActionSetMenu.ActionDown,
                [ActionInputType.MenuLeft] = ActionSetMenu.ActionLeft,
                [ActionInputType.MenuRight] = ActionSetMenu.ActionRight,
                [ActionInputType.MenuSelect] = ActionSetMenu.ActionSelect,
                [ActionInputType.MenuCancel] = ActionSetMenu.ActionCancel,
                [ActionInputType.MenuReturn] = ActionSetMenu.ActionReturn
            };
        }

        /// <summary>
        /// A zero handle from Steam means the name is not in the active configuration; it is still
        /// returned, so the caller gets a zero handle.
        /// </summary>
        static ControllerActionSetHandle_t GetActionSetHandle(string actionSetName)
        {
            ControllerActionSetHandle_t actionSet = SteamController.GetActionSetHandle(actionSetName);
            if (actionSet.m_ControllerActionSetHandle == 0)
            {
                Logger.Instance.Warn("Steam controller action set '" + actionSetName + "' not defined!");
                _isInvalid = true;
            }
            return actionSet;
        }

        /// <summary>
        /// Writes the handle and its parent set into the same index of the parallel arrays and
        /// returns the handle even when it is zero.
        /// </summary>
        static ControllerAnalogActionHandle_t AddAnalogAction(string actionName, ControllerActionSetHandle_t actionSet, int index)
        {
            AnalogActionHandles[index] = SteamController.GetAnalogActionHandle(actionName);
            if (AnalogActionHandles[index].m_ControllerAnalogActionHandle == 0)
            {
                Logger.Instance.Warn("Steam controller analog action '" + actionName + "' not defined!");
                _isInvalid = true;
            }
            AnalogActionParents[index] = actionSet;
            return AnalogActionHandles[index];
        }

        /// <summary>
        /// Same as AddAnalogAction, except that ignoreInvalid lets an optional action be missing
        /// without marking the config invalid.
        /// </summary>
        static ControllerDigitalActionHandle_t AddDigitalAction(string actionName, ControllerActionSetHandle_t actionSet, int index, bool ignoreInvalid = false)
        {
            DigitalActionHandles[index] = SteamController.GetDigitalActionHandle(actionName);
            if (DigitalActionHandles[index].m_ControllerDigitalActionHandle == 0)
            {
                Logger.Instance.Warn("Steam controller digital action '" + actionName + "' not defined!" + (ignoreInvalid ? " (ignored)" : ""));
                if (!ignoreInvalid)
                {
                    _isInvalid = true;
                }
            }
            DigitalActionParents[index] = actionSet;
            return DigitalActionHandles[index];
        }


        /// <summary>
        /// The order matters. Connected flags are cleared first so that any controller Steam no
        /// longer reports stays false, and SetLastStates then runs only for those.
        /// </summary>
        public static void Update()
        {
            if (!_isInitialised)
            {
                return;
            }

            ResetControllerConnectedStates();
            UpdateConnectedControllers();
            UpdateDisconnectedControllers();
        }

        static void ResetControllerConnectedStates()
        {
            foreach (SteamControllerState controllerState in _controllerStates.Values)
            {
                controllerState.IsConnected = false;
            }
        }

        static void UpdateConnectedControllers()
        {
            // The returned count says how many leading entries of the buffer are valid.
            var controllerCount = SteamController.GetConnectedControllers(_controllerHandles);
            for (int i = 0; i < controllerCount; ++i)
            {
                UpdateConnectedController(_controllerHandles[i]);
            }
        }

        /// <summary>
        /// A handle not seen before gets a new state and handler before being marked connected.
        /// </summary>
        static void UpdateConnectedController(ControllerHandle_t controllerHandle)
        {
            if (!_controllerStates.TryGetValue(controllerHandle, out SteamControllerState controllerState))
            {
                controllerState = AddNewController(controllerHandle);
            }
            controllerState.IsConnected = true;

            // While a menu is open the menu set overwrites CurrentActionSet every frame. Nothing
            // here restores it afterwards; the previous set comes back only when the handler's
            // ActivateActionSet is called again.
            if (ActionInputHandler.IsInMenu)
            {
                controllerState.CurrentActionSet = ActionSetMenu.Handle;
            }

            // Sent every frame for every connected controller, so a set chosen through the handler
            // takes effect on the next Update.
            SteamController.ActivateActionSet(controllerHandle, controllerState.CurrentActionSet);

            controllerState.Update();
        }

        /// <summary>
        /// Runs once per new handle: assigns the next internal id, stores the state, and registers
        /// a handler with ActionInputHandler so the game starts polling the controller.
        /// </summary>
        static SteamControllerState AddNewController(ControllerHandle_t controllerHandle)
        {
            Logger.Instance.Debug($"Steam controller connected (ID #{controllerHandle})");

            SteamControllerState controllerState = new SteamControllerState(controllerHandle, _currentControllerId++);
            _controllerStates.Add(controllerHandle, controllerState);

            ActionInputHandler.Add(new SteamControllerActionHandler(controllerState));

            return controllerState;
        }

        /// <summary>
        /// Applies only to controllers that were not reported this frame, after the connected pass
        /// has run.
        /// </summary>
        static void UpdateDisconnectedControllers()
        {
            foreach (SteamControllerState controllerState in _controllerStates.Values)
            {
                if (!controllerState.IsConnected)
                {
                    controllerState.SetLastStates();
                }
            }
        }


        /// <summary>
        /// Stops only the Steam API and clears the flag. The controller states, registered handlers
        /// and handle tables stay in place, but Update no longer refreshes them.
        /// </summary>
        public static void Shutdown()
        {
            if (!_isInitialised)
            {
                return;
            }

            Logger.Instance.Debug("Shutting down Steam Controller API");
            SteamController.Shutdown();
            _isInitialised = false;
        }

        /// <summary>
        /// Returns at once outside Big Picture mode. Otherwise it loops until nothing is pressed or
        /// five seconds pass. Each pass pumps Steam input with RunFrame and Update, when
        /// initialised, so Steam controller states are fresh before they are checked.
        /// </summary>
        public static void WaitForControllersToBeIdle()
        {
            if (!SteamApiHelper.IsInBigPictureMode)
            {
                return;
            }

            var timeoutDateTime = DateTime.UtcNow.AddSeconds(5);

            bool hasWarned = false;
            bool anythingPressed;
            // A do-while, so the controllers are polled at least once even if nothing is held.
            do
            {
                if (_isInitialised)
                {
                    SteamController.RunFrame();
                    Update();
                }

                anythingPressed = IsAnythingPressedOnAnyController();
                // hasWarned keeps the waiting message to one log line however many passes the loop
                // makes.
                if (!hasWarned && anythingPressed)
                {
                    hasWarned = true;
                    Logger.Instance.Debug("Waiting for controllers to be idle before exiting...");
                }
            } while (anythingPressed && DateTime.UtcNow < timeoutDateTime);

            // On timeout it logs every pressed button on connected XNA gamepads and every pressed
            // digital action on connected Steam controllers, so the log shows what was still held.
            if (anythingPressed)
            {
                Logger.Instance.Warn("Timed out waiting for controllers to be idle!");

                for (int i = 0; i < GamePad.MaximumGamePadCount; ++i)
                {
                    GamePadState state = GamePad.GetState(i);
                    if (!state.IsConnected)
                    {
                        continue;
                    }

                    // Tests each Buttons value that EnumExtensions.GetValues returns against this
                    // pad's state.
                    foreach (Buttons button in EnumExtensions.GetValues<Buttons>().Where(b => state.IsButtonDown(b)))
                    {
                        Logger.Instance.Debug($"'{button}' button is pressed on controller #{i}");
                    }
                }

                if (_isInitialised)
                {
                    foreach (SteamControllerState controllerState in _controllerStates.Values.Where(cs => cs.IsConnected))
                    {
                        foreach (ControllerDigitalActionHandle_t action in DigitalActionHandles.Where(controllerState.IsPressed))
                        {
                            Logger.Instance.Debug($"Digital action #{action} is pressed on Steam controller #{controllerState.Handle}");
                        }
                    }
                }
            }
            else
            {
                Logger.Instance.Debug("Controllers are idle");
            }
        }

        /// <summary>
        /// Checks XNA gamepads first and returns on the first connected pad with any button down.
        /// Steam controllers are checked only while the API is initialised, and only connected ones
        /// count. All 28 digital handles from every set are tested, but analog input is ignored.
        /// </summary>
        static bool IsAnythingPressedOnAnyController()
        {
            for (int i = 0; i < GamePad.MaximumGamePadCount; ++i)
            {
                GamePadState state = GamePad.GetState(i);
                if (state.IsConnected && EnumExtensions.GetValues<Buttons>().Any(b => state.IsButtonDown(b)))
                {
                    return true;
                }
            }

            if (_isInitialised)
            {
                foreach (SteamControllerState controllerState in _controllerStates.Values)
                {
                    if (controllerState.IsConnected && DigitalActionHandles.Any(controllerState.IsPressed))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
