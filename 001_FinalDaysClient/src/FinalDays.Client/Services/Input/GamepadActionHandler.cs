/*
 * Maps one gamepad, picked by pad index, onto game actions through dictionaries of delegates that
 * read the shared per-pad state in InputHandler each time they are called. Press checks, hold
 * checks and prompt names are all dictionary lookups, so an action missing from a dictionary
 * counts as not pressed, and missing from a name dictionary it throws. Stick values are dead-zoned
 * and, once a pad is found to report square-gated input, remapped to a circle for the handler's
 * remaining lifetime. Rumble is driven by per-motor tick countdowns that RefreshVibration
 * decrements, and it sends a new motor state to the pad only when that state changes.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Services.Input
{
    internal class GamepadActionHandler : IControllerActionHandler, IDisposable
    {
        public int Id { get; }

        /// <summary>
        /// Id doubles as the index into InputHandler's per-pad state arrays, so it must be below
        /// InputHandler.MaxGamePads.
        /// </summary>
        public bool IsConnected => InputHandler.GamePadStates[Id].IsConnected;

        public bool HasMenuMouseControl => false;

        public bool IsMoveAnalogue => true;

        public AimType AimType => AimType.Stick;

        public AutoAimType AutoAimType => GameOptions.AutoAim;

        private GamePadThumbSticks ThumbSticks => InputHandler.GamePadStates[Id].ThumbSticks;

        private TriggersState TriggerStates => InputHandler.TriggersStates[Id];

        /// <summary>
        /// Only these are checked by WasAnythingJustPressed; stick clicks and stick directions do
        /// not count as "anything".
        /// </summary>
        private static readonly Buttons[] PressableButtons =
        {
            Buttons.Start, Buttons.Back,
            Buttons.A, Buttons.B,
            Buttons.X, Buttons.Y,
            Buttons.LeftTrigger, Buttons.LeftShoulder,
            Buttons.RightTrigger, Buttons.RightShoulder,
            Buttons.DPadUp, Buttons.DPadDown,
            Buttons.DPadLeft, Buttons.DPadRight
        };

        /// <summary>
        /// Edge-triggered actions; several in-game, spectator and menu actions share the same
        /// button, for example DPadUp serves both zoom toggle and menu up.
        /// </summary>
        private readonly Dictionary<ActionInputType, Func<bool>> _wasActionJustPressedFuncs;
        /// <summary>
        /// Held actions; only four actions are listed, so IsActionPressed is false for all others.
        /// </summary>
        private readonly Dictionary<ActionInputType, Func<bool>> _isActionPressedFuncs;
        private readonly Dictionary<ActionInputType, string> _actionOriginShortNames;
        private readonly Dictionary<ActionInputType, string> _actionOriginLongNames;

        /// <summary>
        /// Set the first time a stick reading passes the square threshold and never cleared
        /// afterwards.
        /// </summary>
        private bool _isThumbstickSquare;

        public GamepadActionHandler(int id)
        {
            Id = id;
            // Sends a zero vibration command to this pad index as soon as the handler is created.
            TurnMotorsOff();

            // Spectator entries that forward to in-game entries look the dictionary up when
            // invoked, so they follow any later change to the in-game delegate.
            _wasActionJustPressedFuncs = new Dictionary<ActionInputType, Func<bool>>
            {
                [ActionInputType.InGameZoomToggle] = () => WasButtonPressed(Buttons.DPadUp),
                [ActionInputType.InGameFire] = () => TriggerStates.Right.WasPressed,
                [ActionInputType.InGameMelee] = () => TriggerStates.Left.WasPressed,
                [ActionInputType.InGameGrenade] = () => WasButtonPressed(Buttons.LeftShoulder),
                [ActionInputType.InGameReload] = () => WasButtonPressed(Buttons.RightShoulder),
                [ActionInputType.InGameDropAmmo] = () => WasButtonPressed(Buttons.DPadDown),
                [ActionInputType.InGameUse] = () => WasButtonPressed(Buttons.A) || WasButtonPressed(Buttons.RightStick),
                [ActionInputType.InGameNextWeapon] = () => WasButtonPressed(Buttons.Y),
                [ActionInputType.InGamePrevWeapon] = () => WasButtonPressed(Buttons.X),
                [ActionInputType.InGameMenu] = () => WasButtonPressed(Buttons.Start),
                [ActionInputType.InGameDialogue] = () => WasButtonPressed(Buttons.DPadRight),
                [ActionInputType.InGameHelp] = () => WasButtonPressed(Buttons.DPadLeft),

                [ActionInputType.SpectatorHelp] = () => _wasActionJustPressedFuncs[ActionInputType.InGameHelp].Invoke(),
                [ActionInputType.SpectatorSpawn] = () => TriggerStates.Right.WasPressed,
                [ActionInputType.SpectatorNextCamera] = () => WasButtonPressed(Buttons.RightTrigger) || WasButtonPressed(Buttons.LeftThumbstickRight),
                [ActionInputType.SpectatorPrevCamera] = () => WasButtonPressed(Buttons.LeftTrigger) || WasButtonPressed(Buttons.LeftThumbstickLeft),
                [ActionInputType.SpectatorMenu] = () => _wasActionJustPressedFuncs[ActionInputType.InGameMenu].Invoke(),
                [ActionInputType.SpectatorZoomToggle] = () => _wasActionJustPressedFuncs[ActionInputType.InGameZoomToggle].Invoke(),

                [ActionInputType.MenuUp] = () => WasButtonPressed(Buttons.DPadUp) || WasThumbstickButtonPressed(Buttons.LeftThumbstickUp),
                [ActionInputType.MenuDown] = () => WasButtonPressed(Buttons.DPadDown) || WasThumbstickButtonPressed(Buttons.LeftThumbstickDown),
                [ActionInputType.MenuLeft] = () => WasButtonPressed(Buttons.DPadLeft) || WasThumbstickButtonPressed(Buttons.LeftThumbstickLeft),
                [ActionInputType.MenuRight] = () => WasButtonPressed(Buttons.DPadRight) || WasThumbstickButtonPressed(Buttons.LeftThumbstickRight),
                [ActionInputType.MenuSelect] = () => WasButtonPressed(Buttons.A),
                [ActionInputType.MenuCancel] = () => WasButtonPressed(Buttons.B),
                [ActionInputType.MenuReturn] = () => WasButtonPressed(Buttons.Start)
            };

            _isActionPressedFuncs = new Dictionary<ActionInputType, Func<bool>>
            {
                [ActionInputType.InGameFire] = () => TriggerStates.Right.IsDown,
                [ActionInputType.InGameReload] = () => IsButtonDown(Buttons.RightShoulder),
                [ActionInputType.InGameScoreboard] = () => IsButtonDown(Buttons.Back),

                [ActionInputType.SpectatorScoreboard] = () => IsButtonDown(Buttons.Back)
            };

            // Only these actions have short names; GetActionOriginShortName throws
            // KeyNotFoundException for any other action.
            _actionOriginShortNames = new Dictionary<ActionInputType, string>
            {
                [ActionInputType.InGameMelee] = "LT",
                [ActionInputType.InGameUse] = "A",
                [ActionInputType.InGamePrevWeapon] = "X",
                [ActionInputType.InGameNextWeapon] = "Y",

                [ActionInputType.MenuSelect] = "A",
                [ActionInputType.MenuCancel] = "B"
            };

            _actionOriginLongNames = new Dictionary<ActionInputType, string>
            {
                [ActionInputType.InGameMove] = "Left Stick",
                [ActionInputType.InGameAim] = "Right Stick",
                [ActionInputType.InGameFire] = "Right Trigger",
                [ActionInputType.InGameMelee] = "Left Trigger",
                [ActionInputType.InGameReload] = "Right Bumper",
                [ActionInputType.InGameDropAmmo] = "D-Pad ↓",
                [ActionInputType.InGameUse] = "A, or Right Stick Click",
                [ActionInputType.InGameNextWeapon] = "Y",
                [ActionInputType.InGamePrevWeapon] = "X",
                [ActionInputType.InGameMenu] = "Start",
                [ActionInputType.InGameDialogue] = "D-Pad →",

                [ActionInputType.SpectatorSpawn] = "Right Trigger",
                [ActionInputType.SpectatorHelp] = "D-Pad ←",
                [ActionInputType.SpectatorPrevCamera] = "Left Stick ←",
                [ActionInputType.SpectatorNextCamera] = "Left Stick →"
            };
        }

        /// <summary>
        /// Gamepad bindings are fixed here, so switching action sets does nothing.
        /// </summary>
        public void ActivateActionSet(ActionInputSetType actionSet) {}

        public Vector2 GetMoveValue()
        {
            var value = ThumbSticks.Left;
            value = CorrectForSquareThumbstickInput(value);
            // The dead zone is compared against the corrected length, and anything at or below it
            // returns zero, not a rescaled value.
            return value.Length() > GameOptions.ControllerDeadZone ? value : Vector2.Zero;
        }

        public Vector2 GetAimValue()
        {
            // Inverts Y, so a reading of (0, 1) becomes (0, -1) before correction and dead-zoning.
            var value = ThumbSticks.Right * new Vector2(1, -1);
            value = CorrectForSquareThumbstickInput(value);

            return InputHandler.ExcludeCircularDeadZone(value, GameOptions.ControllerDeadZone);
        }

        private Vector2 CorrectForSquareThumbstickInput(Vector2 value)
        {
            // For example (0.9, 0.9) has a squared length of 1.62, above the threshold, and
            // latches square mode, while (0.8, 0.8) gives 1.28 and does not.
            if (!_isThumbstickSquare && value.LengthSquared() > 1.457107f)
            {
                Logger.Instance.Debug($@"Controller #{Id} thumbstick input is square");
                _isThumbstickSquare = true;
            }

            if (_isThumbstickSquare)
            {
                return InputHandler.ConvertSquareToCircular(value);
            }

            return value;
        }

        public bool WasActionJustPressed(ActionInputType action)
        {
            Func<bool> wasJustPressed;
            // Unmapped actions return false without throwing.
            return _wasActionJustPressedFuncs.TryGetValue(action, out wasJustPressed) && wasJustPressed();
        }

        public bool IsActionPressed(ActionInputType action)
        {
            Func<bool> isPressed;
            return _isActionPressedFuncs.TryGetValue(action, out isPressed) && isPressed();
        }

        /// <summary>
        /// Tests each mapped action in turn, so forwarding spectator entries call their in-game
        /// delegates a second time.
        /// </summary>
        public bool WasAnyActionJustPressed()
        {
            foreach (var wasActionJustPressedFunc in _wasActionJustPressedFuncs.Values)
            {
                if ( wasActionJustPressedFunc() )
                    return true;
            }

            return false;
        }

        public bool WasAnythingJustPressed()
        {
            foreach (var pressableButton in PressableButtons)
            {
                // Reads button edges straight from InputHandler for this pad index, bypassing the
                // action mappings.
                if ( InputHandler.WasButtonPressed(pressableButton, (PlayerIndex)Id) )
                    return true;
            }

            return false;
        }

        public void EnableLeftVibrateFor(int ticks)
        {
            // Motor 0 is the left motor and motor 1 the right, matching the argument order passed
            // to GamePad.SetVibration.
            TurnMotorOnFor(0, ticks);
        }

        public void EnableRightVibrateFor(int ticks)
        {
            TurnMotorOnFor(1, ticks);
        }

        private readonly bool[] _motorStates = new bool[2];
        private readonly int[] _motorCountdowns = new int[2];

        private void TurnMotorOnFor(int index, int ticks)
        {
            // Extends but never shortens: with 10 ticks remaining, a request for 5 leaves 10.
            _motorCountdowns[index] = Math.Max(ticks, _motorCountdowns[index]);
        }

        /// <summary>
        /// Expected once per tick. With a countdown of 3, the motor stays on for three calls, the
        /// countdown falls to 0 on the third, and the fourth call turns it off.
        /// </summary>
        public void RefreshVibration()
        {
            var left = GameOptions.VibrationEnabled && _motorCountdowns[0] > 0;
            var right = GameOptions.VibrationEnabled && _motorCountdowns[1] > 0;

            // Sends a command only when the wanted state differs from the last one sent, and
            // records the new state only if SetVibration reports success, so a failed send is
            // retried on the next call.
            if (left != _motorStates[0] || right != _motorStates[1])
            {
                if (GamePad.SetVibration(Id, left ? 1 : 0, right ? 1 : 0))
                {
                    _motorStates[0] = left;
                    _motorStates[1] = right;
                }
            }

            // Countdowns keep decreasing while vibration is disabled in the options, so
            // re-enabling it does not resume old requests.
            if (_motorCountdowns[0] > 0)
                _motorCountdowns[0]--;

            if (_motorCountdowns[1] > 0)
                _motorCountdowns[1]--;
        }

        public bool IsActionAssigned(ActionInputType action)
        {
            // Only the press and hold dictionaries count; having a prompt name alone does not make
            // an action assigned.
            return _wasActionJustPressedFuncs.ContainsKey(action) ||
                   _isActionPressedFuncs.ContainsKey(action);
        }

        public string GetActionOriginShortName(ActionInputType action, bool isEnclosed = true)
        {
            var name = _actionOriginShortNames[action];
            return isEnclosed ? ActionInputHandler.EncloseOriginName(name) : name;
        }

        public string GetActionOriginLongName(ActionInputType action, bool isEnclosed = true)
        {
            var name = _actionOriginLongNames[action];
            return isEnclosed ? ActionInputHandler.EncloseOriginName(name) : name;
        }

        private bool WasButtonPressed(Buttons button)
        {
            return InputHandler.WasButtonPressed(button, (PlayerIndex)Id);
        }

        private bool IsButtonDown(Buttons button)
        {
            return InputHandler.IsButtonDown(button, (PlayerIndex)Id);
        }

        private bool WasThumbstickButtonPressed(Buttons button)
        {
            // Stick directions are treated as buttons through InputHandler's per-pad thumbstick
            // state; the menu directions use this, while the spectator camera actions use plain
            // WasButtonPressed.
            return InputHandler.ThumbstickButtonsStates[Id].WasButtonPressed(button);
        }

        public void Dispose()
        {
            // Only sends a zero vibration command; the countdowns and recorded motor states are
            // left as they were.
            TurnMotorsOff();
        }

        private void TurnMotorsOff()
        {
            GamePad.SetVibration(Id, 0, 0);
        }
    }
}
