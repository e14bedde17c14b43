/*
 * Answers controller-action queries from the keyboard and mouse. Each query looks up the integer
 * input code bound to an action in the current keyboard configuration. KeyboardInputHelper decides
 * whether that code is a key or a mouse button, and InputHandler reports whether it is held or was
 * just pressed. An action with no binding of its own can fall back to a table of linked actions,
 * so spectator and menu actions answer to in-game keys. Display names come from the same lookups,
 * with special text for aiming and movement; analogue movement and vibration are not supported.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Input;

namespace FinalDays.Client.Services.Input
{
    internal class KeyboardActionHandler : IControllerActionHandler
    {
        /// <summary>
        /// Fixed negative id; NullInputActionHandler uses -2.
        /// </summary>
        public int Id => -1;

        public bool IsConnected => true;

        public bool HasMenuMouseControl => true;

        public bool IsMoveAnalogue => false;

        public AimType AimType => AimType.Mouse;

        public AutoAimType AutoAimType => AutoAimType.Off;
        
        /// <summary>
        /// Re-read on every access, so a change to GameOptions.ControlsConfig.KeyboardConfig takes
        /// effect on the next query without rebuilding the handler.
        /// </summary>
        private static Dictionary<ActionInputType, int> ActionInputs => KeyBinds.Get(GameOptions.ControlsConfig.KeyboardConfig);

        /// <summary>
        /// Consulted only after an action's own binding misses; the action then counts if any
        /// linked action's key is active, e.g. SpectatorPrevCamera answers to either the move-left
        /// key or the fire key.
        /// </summary>
        private readonly Dictionary<ActionInputType, ActionInputType[]> _linkedActions = new Dictionary<ActionInputType, ActionInputType[]>
        {
            {ActionInputType.SpectatorHelp, new[] {ActionInputType.InGameHelp}},
            {ActionInputType.SpectatorSpawn, new[] {ActionInputType.InGameFire}},
            {ActionInputType.SpectatorNextCamera, new[] {ActionInputType.InGameDigitalMoveRight, ActionInputType.InGameMelee}},
            {ActionInputType.SpectatorPrevCamera, new[] {ActionInputType.InGameDigitalMoveLeft, ActionInputType.InGameFire}},
            {ActionInputType.SpectatorScoreboard, new[] {ActionInputType.InGameScoreboard}},
            {ActionInputType.SpectatorMenu, new[] {ActionInputType.InGameMenu}},
            {ActionInputType.SpectatorZoomToggle, new[] {ActionInputType.InGameZoomToggle}},
            {ActionInputType.MenuUp, new[] {ActionInputType.InGameDigitalMoveUp}},
            {ActionInputType.MenuDown, new[] {ActionInputType.InGameDigitalMoveDown}},
            {ActionInputType.MenuLeft, new[] {ActionInputType.InGameDigitalMoveLeft}},
            {ActionInputType.MenuRight, new[] {ActionInputType.InGameDigitalMoveRight}}
        };

        /// <summary>
        /// Reused buffer for building the InGameMove name, cleared before each use.
        /// </summary>
        private readonly StringBuilder _stringBuilder = new StringBuilder();

        public void ActivateActionSet(ActionInputSetType actionSet)
        {
            // Nothing to do
        }

        public Vector2 GetMoveValue()
        {
            // Callers must check IsMoveAnalogue, which is false here, before asking for an
            // analogue move value.
            throw new NotSupportedException("KeyboardActionHandler does not support analogue move action!");
        }

        public Vector2 GetAimValue()
        {
            // Scales the mouse position delta by sensitivity / 1000, e.g. a delta of (20, -10) at
            // sensitivity 5 gives (0.1, -0.05).
            return InputHandler.MousePositionDelta.ToVector2() * (0.001f * GameOptions.MouseSensitivity);
        }

        /// <summary>
        /// True if the action's own binding fired, otherwise if any linked action's binding fired;
        /// an action with neither returns false.
        /// </summary>
        public bool WasActionJustPressed(ActionInputType action)
        {
            if (WasSpecificActionJustPressed(action))
                return true;

            ActionInputType[] linkedActions;
            if (!_linkedActions.TryGetValue(action, out linkedActions))
                return false;

            foreach (var linkedAction in linkedActions)
            {
                if (WasSpecificActionJustPressed(linkedAction))
                    return true;
            }

            return false;
        }

        private bool WasSpecificActionJustPressed(ActionInputType action)
        {
            int inputCode;
            // An action missing from the current key-bind map counts as not pressed rather than
            // failing.
            if (!ActionInputs.TryGetValue(action, out inputCode))
                return false;

            return WasInputJustPressed(inputCode);
        }
        
        /// <summary>
        /// Keys and mouse buttons share one integer code space, so the helper's test picks which
        /// device to poll.
        /// </summary>
        private static bool WasInputJustPressed(int inputCode)
        {
            if (KeyboardInputHelper.IsMouseButton(inputCode))
                return InputHandler.WasMouseButtonPressed(KeyboardInputHelper.GetMouseButton(inputCode));

            return InputHandler.WasKeyPressed(KeyboardInputHelper.GetKey(inputCode));
        }

        /// <summary>
        /// Same own-then-linked lookup as WasActionJustPressed, but it tests held state instead of
        /// a fresh press.
        /// </summary>
        public bool IsActionPressed(ActionInputType action)
        {
            if (IsSpecificActionPressed(action))
                return true;

            ActionInputType[] linkedActions;
            if (!_linkedActions.TryGetValue(action, out linkedActions))
                return false;

            foreach (var linkedAction in linkedActions)
            {
                if (IsSpecificActionPressed(linkedAction))
                    return true;
            }

            return false;
        }

        private bool IsSpecificActionPressed(ActionInputType action)
        {
            int inputCode;
            if (!ActionInputs.TryGetValue(action, out inputCode))
                return false;

            return IsInputPressed(inputCode);
        }

        private static bool IsInputPressed(int inputCode)
        {
            if (KeyboardInputHelper.IsMouseButton(inputCode))
                return InputHandler.IsMouseButtonDown(KeyboardInputHelper.GetMouseButton(inputCode));

            return InputHandler.IsKeyDown(KeyboardInputHelper.GetKey(inputCode));
        }
        
        /// <summary>
        /// Only inputs bound in the current configuration count, so an unbound key is ignored here,
        /// unlike in WasAnythingJustPressed.
        /// </summary>
        public bool WasAnyActionJustPressed()
        {
            foreach (var inputCode in ActionInputs.Values)
            {
                if (WasInputJustPressed(inputCode))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Any key or mouse button that InputHandler reports as pressed counts, whether bound or
        /// not.
        /// </summary>
        public bool WasAnythingJustPressed()
        {
            if (InputHandler.GetPressedKeys().Any())
                return true;

            if (InputHandler.GetPressedMouseButtons().Any())
                return true;
            
            return false;
        }

        /// <summary>
        /// The keyboard has no vibration, so this and the next two methods ignore their calls.
        /// </summary>
        public void EnableLeftVibrateFor(int ticks)
        {
            // Do nothing
        }

        public void EnableRightVibrateFor(int ticks)
        {
            // Do nothing
        }

        public void RefreshVibration()
        {
            // Do nothing
        }

        public bool IsActionAssigned(ActionInputType action)
        {
            // A code of zero means no input; an action is assigned through its own binding or
            // through its first linked action.
            return GetFirstInputCode(action) != 0;
        }

        public string GetActionOriginShortName(ActionInputType action, bool isEnclosed = true)
        {
            return GetActionOriginName(action, isEnclosed, false);
        }

        public string GetActionOriginLongName(ActionInputType action, bool isEnclosed = true)
        {
            return GetActionOriginName(action, isEnclosed, true);
        }

        /// <summary>
        /// A special name takes precedence over the raw key description; isEnclosed only decides
        /// whether ActionInputHandler.EncloseOriginName wraps the result.
        /// </summary>
        private string GetActionOriginName(ActionInputType action, bool isEnclosed, bool isLongName)
        {
            string name;
            if (!TryGetSpecialName(action, isLongName, out name))
                name = GetRawOriginName(action, isLongName);

            if (!isEnclosed)
                return name;

            return ActionInputHandler.EncloseOriginName(name);
        }
        
        private bool TryGetSpecialName(ActionInputType action, bool isLongName, out string name)
        {
            switch (action)
            {
                case ActionInputType.InGameAim:
                    name = @"Mouse";
                    return true;

                // Movement has no single key, so the name lists the four digital move bindings in
                // up, left, down, right order, separated by commas, with any unbound one shown as
                // "Unassigned".
                case ActionInputType.InGameMove:
                    _stringBuilder.Clear();
                    _stringBuilder.Append(GetRawOriginName(ActionInputType.InGameDigitalMoveUp, isLongName), ", ");
                    _stringBuilder.Append(GetRawOriginName(ActionInputType.InGameDigitalMoveLeft, isLongName), ", ");
                    _stringBuilder.Append(GetRawOriginName(ActionInputType.InGameDigitalMoveDown, isLongName), ", ");
                    _stringBuilder.Append(GetRawOriginName(ActionInputType.InGameDigitalMoveRight, isLongName));
                    name = _stringBuilder.ToString();
                    return true;

                default:
                    name = null;
                    return false;
            }
        }

        private string GetRawOriginName(ActionInputType action, bool isLongName)
        {
            var inputCode = GetFirstInputCode(action);
            // Zero is the not-found result of GetFirstInputCode, so such actions read
            // "Unassigned".
            if (inputCode == 0)
                return "Unassigned";

            return isLongName ? KeyboardInputHelper.GetLongDescription(inputCode) : KeyboardInputHelper.GetShortDescription(inputCode);
        }

        /// <summary>
        /// Only the first linked action is consulted, unlike the press checks, which try every
        /// link; e.g. SpectatorNextCamera reports the move-right key even though melee is also
        /// linked. That first linked action must be bound, because the ActionInputs indexer throws
        /// KeyNotFoundException otherwise.
        /// </summary>
        private int GetFirstInputCode(ActionInputType action)
        {
            int actionCode;
            if (ActionInputs.TryGetValue(action, out actionCode))
                return actionCode;

            ActionInputType[] linkedActions;
            if (_linkedActions.TryGetValue(action, out linkedActions))
                return ActionInputs[linkedActions[0]];
            
            return 0;
        }


        public void Dispose()
        {
            // Do nothing
        }
    }
}
