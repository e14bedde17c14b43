/*
 * Adapts one Steam controller to the game's IControllerActionHandler interface by reading from a
 * SteamControllerState that SteamControllerHelper creates, registers and refreshes each frame.
 * Game-level ActionInputType values are turned into Steam digital or analog handles through the
 * helper's mapping dictionaries, which are filled during helper initialisation. Pressed and
 * just-pressed queries go to the shared state. Binding labels are built from the origins the state
 * reports for an action, using the helper's short and long name tables. The vibration methods and
 * Dispose are empty.
 */
using System.Collections.Generic;
using System.Text;
using FinalDays.Client.Services.Input;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Steamworks;

namespace FinalDays.Client.Steam
{
    class SteamControllerActionHandler : IControllerActionHandler
    {
        /// <summary>
        /// Shared with SteamControllerHelper, which sets IsConnected and refreshes button state
        /// every frame; this handler reads it and writes only CurrentActionSet.
        /// </summary>
        readonly SteamControllerState _controllerState;
        /// <summary>
        /// Reused by every GetActionOriginLongName call, so each call clears it before building a
        /// new label.
        /// </summary>
        readonly StringBuilder _stringBuilder = new StringBuilder();

        public int Id => _controllerState.InternalId;

        public bool IsConnected => _controllerState.IsConnected;

        public bool HasMenuMouseControl => true;

        public bool IsMoveAnalogue => true;

        public AimType AimType => AimType.Pad;

        /// <summary>
        /// Read from the global options on every access rather than cached, so a changed setting
        /// applies at once.
        /// </summary>
        public AutoAimType AutoAimType => GameOptions.ScAutoAim;


        public SteamControllerActionHandler(SteamControllerState controllerState)
        {
            _controllerState = controllerState;
        }

        /// <summary>
        /// Only Spectator picks the spectator set; every other value picks the in-game set. The
        /// handle is stored on the state and sent to Steam on the helper's next Update, which
        /// replaces it with the menu set while ActionInputHandler.IsInMenu is true.
        /// </summary>
        public void ActivateActionSet(ActionInputSetType actionSet)
        {
            _controllerState.CurrentActionSet = actionSet == ActionInputSetType.Spectator
                                                    ? ActionSetSpectator.Handle
                                                    : ActionSetInGame.Handle;
        }

        /// <summary>
        /// Both analog reads use the in-game action handles whatever action set is active.
        /// </summary>
        public Vector2 GetMoveValue()
        {
            return _controllerState.GetAnalogValue(ActionSetInGame.ActionMove);
        }

        public Vector2 GetAimValue()
        {
            return _controllerState.GetAnalogValue(ActionSetInGame.ActionAim);
        }

        /// <summary>
        /// An action with no digital mapping, such as the analog move and aim actions, returns
        /// false here instead of throwing.
        /// </summary>
        public bool WasActionJustPressed(ActionInputType action)
        {
            return TryGetActionHandle(action, out ControllerDigitalActionHandle_t actionHandle)
                   ? _controllerState.WasJustPressed(actionHandle)
                   : false;
        }

        public bool IsActionPressed(ActionInputType action)
        {
            return TryGetActionHandle(action, out ControllerDigitalActionHandle_t actionHandle)
                   ? _controllerState.IsPressed(actionHandle)
                   : false;
        }

        /// <summary>
        /// Looks only in the digital table; analog actions are resolved separately in
        /// GetActionOrigins.
        /// </summary>
        static bool TryGetActionHandle(ActionInputType action, out ControllerDigitalActionHandle_t handle)
        {
            return SteamControllerHelper.DigitalActionMappings.TryGetValue(action, out handle);
        }

        /// <summary>
        /// Scans all 28 digital handles from the in-game, spectator and menu sets, not just the
        /// active set, and stops at the first hit.
        /// </summary>
        public bool WasAnyActionJustPressed()
        {
            foreach (var actionHandle in SteamControllerHelper.DigitalActionHandles)
            {
                if (_controllerState.WasJustPressed(actionHandle))
                {
                    return true;
                }
            }
            return false;
        }

        public bool WasAnythingJustPressed()
        {
            return WasAnyActionJustPressed();
        }


        public void EnableLeftVibrateFor(int ticks)
        {
        }

        public void EnableRightVibrateFor(int ticks)
        {
        }

        public void RefreshVibration()
        {
        }


        /// <summary>
        /// An unmapped action gets the shared empty list, so it reports false.
        /// </summary>
        public bool IsActionAssigned(ActionInputType action)
        {
            return GetActionOrigins(action).Count > 0;
        }

        /// <summary>
        /// Uses only the first origin the state reports. Every reported origin must have an entry
        /// in OriginShortNames, because the dictionary indexer is used.
        /// </summary>
        public string GetActionOriginShortName(ActionInputType action, bool isEnclosed = true)
        {
            List<EControllerActionOrigin> origins = GetActionOrigins(action);

            if (origins.Count == 0)
            {
                return isEnclosed ? "[Unassigned]" : "Unassigned";
            }

            var originName = SteamControllerHelper.OriginShortNames[origins[0]];
            return isEnclosed ? ActionInputHandler.EncloseOriginName(originName) : originName;
        }

        /// <summary>
        /// Joins every origin into one label. For example, with origins A, B and X and isEnclosed
        /// true, the result is "[A, B, or X]"; with only A and B it is "[A, or B]", because the
        /// comma is written before "or ".
        /// </summary>
        public string GetActionOriginLongName(ActionInputType action, bool isEnclosed = true)
        {
            List<EControllerActionOrigin> origins = GetActionOrigins(action);

            if (origins.Count == 0)
            {
                return isEnclosed ? "[Unassigned]" : "Unassigned";
            }

            _stringBuilder.Clear();

            if (isEnclosed)
            {
                _stringBuilder.Append("[");
            }

            for (int i = 0; i < origins.Count; ++i)
            {
                if (i > 0)
                {
                    _stringBuilder.Append(", ");
                    // "or " is added only before the last origin; earlier origins after the first
                    // get just ", ".
                    if (i == origins.Count - 1)
                    {
                        _stringBuilder.Append("or ");
                    }
                }
                _stringBuilder.Append(SteamControllerHelper.OriginLongNames[origins[i]]);
            }

            if (isEnclosed)
            {
                _stringBuilder.Append("]");
            }

            return _stringBuilder.ToString();
        }

        /// <summary>
        /// One shared empty list returned for unmapped actions; callers only read Count and index
        /// into it, so it stays empty.
        /// </summary>
        static readonly List<EControllerActionOrigin> NoActionOrigins = new List<EControllerActionOrigin>();

        /// <summary>
        /// The digital table is checked before the analog one, so an action in both would resolve
        /// as digital.
        /// </summary>
        List<EControllerActionOrigin> GetActionOrigins(ActionInputType action)
        {
            if (SteamControllerHelper.DigitalActionMappings.TryGetValue(action, out ControllerDigitalActionHandle_t dAction))
            {
                return _controllerState.GetDigitalActionOrigins(dAction);
            }
            if (SteamControllerHelper.AnalogActionMappings.TryGetValue(action, out ControllerAnalogActionHandle_t aAction))
            {
                return _controllerState.GetAnalogActionOrigins(aAction);
            }
            return NoActionOrigins;
        }
        
        /// <summary>
        /// Opens Steam's binding overlay for this controller's handle, logs the call and its
        /// result, and returns the result.
        /// </summary>
        public bool ShowBindingPanel()
        {
            var result = SteamController.ShowBindingPanel(_controllerState.Handle);
            Logger.Instance.Debug($"SteamController->ShowBindingPanel({_controllerState.Handle}) = {result}");
            return result;
        }


        public void Dispose()
        {
        }
    }
}
