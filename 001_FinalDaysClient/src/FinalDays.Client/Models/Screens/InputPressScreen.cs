/*
 * Waits for one keyboard key or mouse button and reports it as an integer input code through
 * InputPressed, then closes. Escape closes without reporting, and disallowed keys are ignored.
 * ValueSpecifiedEventArgs carries entered text and whether it came from the gamepad text path.
 * InputPrompter asks for text through the Steam gamepad overlay when the parent screen uses a
 * controller, falling back to an in-game InputBoxScreen. It raises ValueSpecified only after
 * Validation accepts the value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Client.Services;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Services.Input;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Models.Screens
{
    internal class InputPressScreen : PanelScreen
    {
        #region Private/Protected Fields

        /// <summary>
        /// Pressing one of these keys leaves the screen open and still waiting.
        /// </summary>
        private static readonly HashSet<Keys> DisallowedKeys = new HashSet<Keys>
        {
            Keys.LeftWindows,
            Keys.RightWindows,
            Keys.F1,
            Keys.F2,
            Keys.F3,
            Keys.F4,
            Keys.F5,
            Keys.F6,
            Keys.F7,
            Keys.F8,
            Keys.F9,
            Keys.F10,
            Keys.F11,
            Keys.F12,
            Keys.PrintScreen,
            Keys.NumLock
        };

        #endregion

        public event EventHandler<int> InputPressed;

        public InputPressScreen(string action) : base("Press key for:\n" + action, false) { }

        public override void HandleInput(MenuInputState input)
        {
            var pressedKeys = InputHandler.GetPressedKeys().ToList();
            if (pressedKeys.Count > 0)
            {
                // Only the first key in the list is considered; if it is disallowed, the whole
                // frame is skipped and mouse buttons are not checked.
                var k = pressedKeys.First();
                if (DisallowedKeys.Contains(k))
                {
                    return;
                }

                // Escape exits without raising InputPressed, so the listener's binding stays
                // unchanged.
                if (k != Keys.Escape)
                {
                    InputPressed?.Invoke(this, KeyboardInputHelper.GetInputCode(k));
                }

                ExitScreen();
                return;
            }
            else
            {
                // Mouse buttons are only checked when no key is pressed, so a key wins when both
                // happen in one frame.
                var pressedMouseButtons = InputHandler.GetPressedMouseButtons().ToList();
                if (pressedMouseButtons.Count > 0)
                {
                    var m = pressedMouseButtons.First();
                    InputPressed?.Invoke(this, KeyboardInputHelper.GetInputCode(m));

                    ExitScreen();
                    return;
                }
            }
        }
    }

    internal class ValueSpecifiedEventArgs : PlayerIndexEventArgs
    {
        public string Value { get; }
        public bool UsedGamepadInput { get; }

        public ValueSpecifiedEventArgs(PlayerIndex playerIndex, string value, bool usedGamepadInput = false) : base(playerIndex)
        {
            Value = value;
            UsedGamepadInput = usedGamepadInput;
        }
    }

    internal class InputPrompter
    {
        #region Private/Protected Fields

        private readonly MenuScreen _parentScreen;

        #endregion

        public delegate bool ValidationDelegate(string value, Action onInvalidMessageClosedAction);

        public string Description { get; set; }
        public event EventHandler<ValueSpecifiedEventArgs> ValueSpecified;
        public int MaxLength { get; set; } = 50;
        public string ExistingValue { get; set; } = "";
        /// <summary>
        /// By default every value is accepted.
        /// </summary>
        public ValidationDelegate Validation { get; set; } = (a, b) => true;
        public bool IsPassword { get; set; }

        public InputPrompter(MenuScreen parentScreen) => _parentScreen = parentScreen;

        public void ShowPrompt(PlayerIndex playerIndex)
        {
            // The Steam overlay is tried first for controller users; if it cannot be shown, the
            // in-game input box is used instead.
            if (_parentScreen.IsUsingController && ShowSteamGamePadTextInput(ExistingValue))
            {
                return;
            }

            var inputBox = new InputBoxScreen(Description, ExistingValue, (value) =>
            {
                return Validation(value, null);
            }, MaxLength, IsPassword);
            inputBox.Accepted += (sender2, e2) =>
            {
                ValueSpecified?.Invoke(this, new ValueSpecifiedEventArgs(e2.PlayerIndex, inputBox.Value));
            };
            _parentScreen.ScreenManager.AddScreen(inputBox, playerIndex);
        }

        private bool ShowSteamGamePadTextInput(string existingText)
        {
            // The handler is subscribed before the overlay opens so the dismissal is not missed,
            // and removed again if opening fails, so no stale handler is left behind.
            SteamApiHelper.GamepadTextInputDismissed += OnSteamGamepadTextInputDismissed;
            if (SteamApiHelper.ShowGamepadTextInput(Description, (uint)MaxLength, existingText, IsPassword))
            {
                return true;
            }

            SteamApiHelper.GamepadTextInputDismissed -= OnSteamGamepadTextInputDismissed;
            return false;
        }

        private void OnSteamGamepadTextInputDismissed(object sender, string value)
        {
            // The handler removes itself first, so each shown overlay produces at most one
            // callback.
            SteamApiHelper.GamepadTextInputDismissed -= OnSteamGamepadTextInputDismissed;
            if (value == null)
            {
                return;
            }

            // The retry action reopens the Steam input pre-filled with the rejected text, which
            // subscribes the handler again.
            if (!Validation(value, () => ShowSteamGamePadTextInput(value)))
            {
                return;
            }

            // With no controlling player, -1 cast to PlayerIndex is used, which lies outside the
            // enum's defined values One to Four.
            ValueSpecified?.Invoke(this, new ValueSpecifiedEventArgs(_parentScreen.ControllingPlayer ?? unchecked((PlayerIndex)(-1)), value, true));
        }
    }
}
