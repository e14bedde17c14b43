/*
 * Packs keyboard keys and mouse buttons into a single int input code, marking mouse buttons with
 * the sign bit, and unpacks codes back to the original key or button. It turns codes, keys and
 * buttons into short or long display text, falling back to the enum name when no entry exists. The
 * int-code overloads check the flag first and then call the matching typed overload, so a
 * description works for either kind of binding.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common.Services.Input;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Services.Input
{
    internal static class KeyboardInputHelper
    {
        /// <summary>
        /// int.MinValue has only the sign bit set, so every mouse code is negative and every key
        /// code built from a non-negative Keys value is not.
        /// </summary>
        private const int MouseButtonFlag = int.MinValue;
        /// <summary>
        /// Every bit except the sign bit, used to strip the mouse flag and recover the enum value.
        /// </summary>
        private const int InputCodeMask = int.MaxValue;

        /// <summary>
        /// Keys with no entry fall back to the enum name; letters and function keys, for example,
        /// show as Keys.ToString().
        /// </summary>
        private static readonly Dictionary<Keys, string> ShortKeyDescriptions = new Dictionary<Keys, string>
        {
            { Keys.Back, "BkSp" },
            { Keys.CapsLock, "CapsLk" },
            { Keys.Escape, "Esc" },
            { Keys.PageUp, "PgUp" },
            { Keys.PageDown, "PgDn" },
            { Keys.Left, "←" },
            { Keys.Up, "↑" },
            { Keys.Right, "→" },
            { Keys.Down, "↓" },
            { Keys.PrintScreen, "PrtScn" },
            { Keys.Insert, "Ins" },
            { Keys.Delete, "Del" },
            { Keys.D0, "0" },
            { Keys.D1, "1" },
            { Keys.D2, "2" },
            { Keys.D3, "3" },
            { Keys.D4, "4" },
            { Keys.D5, "5" },
            { Keys.D6, "6" },
            { Keys.D7, "7" },
            { Keys.D8, "8" },
            { Keys.D9, "9" },
            { Keys.LeftWindows, "LWindows" },
            { Keys.RightWindows, "RWindows" },
            { Keys.Apps, "Menu" },
            { Keys.NumPad0, "NP0" },
            { Keys.NumPad1, "NP1" },
            { Keys.NumPad2, "NP2" },
            { Keys.NumPad3, "NP3" },
            { Keys.NumPad4, "NP4" },
            { Keys.NumPad5, "NP5" },
            { Keys.NumPad6, "NP6" },
            { Keys.NumPad7, "NP7" },
            { Keys.NumPad8, "NP8" },
            { Keys.NumPad9, "NP9" },
            { Keys.Multiply, "NP*" },
            { Keys.Add, "NP+" },
            { Keys.Subtract, "NP-" },
            { Keys.Decimal, "NP." },
            { Keys.Divide, "NP/" },
            { Keys.NumLock, "NumLk" },
            { Keys.Scroll, "ScrLk" },
            { Keys.LeftShift, "LShift" },
            { Keys.RightShift, "RShift" },
            { Keys.LeftControl, "LCtrl" },
            { Keys.RightControl, "RCtrl" },
            { Keys.LeftAlt, "LAlt" },
            { Keys.RightAlt, "RAlt" },
            { Keys.OemSemicolon, ";" },
            { Keys.OemPlus, "=" },
            { Keys.OemComma, "," },
            { Keys.OemMinus, "-" },
            { Keys.OemPeriod, "." },
            { Keys.OemQuestion, "/" },
            { Keys.OemTilde, "`" },
            { Keys.OemOpenBrackets, "[" },
            { Keys.OemPipe, "\\" },
            { Keys.OemCloseBrackets, "]" },
            { Keys.OemQuotes, "'" }
        };

        /// <summary>
        /// Unlike the short table, this one has no entries for Escape, Insert or Delete, so their
        /// long form is the enum name.
        /// </summary>
        private static readonly Dictionary<Keys, string> LongKeyDescriptions = new Dictionary<Keys, string>
        {
            { Keys.Back, "Backspace" },
            { Keys.CapsLock, "Caps Lock" },
            { Keys.PageUp, "Page Up" },
            { Keys.PageDown, "Page Down" },
            { Keys.Left, "Left ←" },
            { Keys.Up, "Up ↑" },
            { Keys.Right, "Right →" },
            { Keys.Down, "Down ↓" },
            { Keys.PrintScreen, "Print Screen" },
            { Keys.D0, "0" },
            { Keys.D1, "1" },
            { Keys.D2, "2" },
            { Keys.D3, "3" },
            { Keys.D4, "4" },
            { Keys.D5, "5" },
            { Keys.D6, "6" },
            { Keys.D7, "7" },
            { Keys.D8, "8" },
            { Keys.D9, "9" },
            { Keys.LeftWindows, "Left Windows" },
            { Keys.RightWindows, "Right Windows" },
            { Keys.Apps, "Menu" },
            { Keys.NumPad0, "Numpad 0" },
            { Keys.NumPad1, "Numpad 1" },
            { Keys.NumPad2, "Numpad 2" },
            { Keys.NumPad3, "Numpad 3" },
            { Keys.NumPad4, "Numpad 4" },
            { Keys.NumPad5, "Numpad 5" },
            { Keys.NumPad6, "Numpad 6" },
            { Keys.NumPad7, "Numpad 7" },
            { Keys.NumPad8, "Numpad 8" },
            { Keys.NumPad9, "Numpad 9" },
            { Keys.Multiply, "Numpad *" },
            { Keys.Add, "Numpad +" },
            { Keys.Subtract, "Numpad -" },
            { Keys.Decimal, "Numpad ." },
            { Keys.Divide, "Numpad /" },
            { Keys.NumLock, "Num Lock" },
            { Keys.Scroll, "Scroll Lock" },
            { Keys.LeftShift, "Left Shift" },
            { Keys.RightShift, "Right Shift" },
            { Keys.LeftControl, "Left Control" },
            { Keys.RightControl, "Right Control" },
            { Keys.LeftAlt, "Left Alt" },
            { Keys.RightAlt, "Right Alt" },
            { Keys.OemSemicolon, ";" },
            { Keys.OemPlus, "=" },
            { Keys.OemComma, "," },
            { Keys.OemMinus, "-" },
            { Keys.OemPeriod, "." },
            { Keys.OemQuestion, "/" },
            { Keys.OemTilde, "`" },
            { Keys.OemOpenBrackets, "[" },
            { Keys.OemPipe, "\\" },
            { Keys.OemCloseBrackets, "]" },
            { Keys.OemQuotes, "'" }
        };

        private static readonly Dictionary<MouseButton, string> ShortMouseButtonDescriptions = new Dictionary<MouseButton, string>
        {
            { MouseButton.LeftButton, "LMB" },
            { MouseButton.MiddleButton, "MMB" },
            { MouseButton.RightButton, "RMB" },
            { MouseButton.X1Button, "X1MB" },
            { MouseButton.X2Button, "X2MB" },
            { MouseButton.ScrollWheelUp, "Wheel ↑" },
            { MouseButton.ScrollWheelDown, "Wheel ↓" },
        };

        private static readonly Dictionary<MouseButton, string> LongMouseButtonDescriptions = new Dictionary<MouseButton, string>
        {
            { MouseButton.LeftButton, "Left Mouse Button" },
            { MouseButton.MiddleButton, "Middle Mouse Button" },
            { MouseButton.RightButton, "Right Mouse Button" },
            { MouseButton.X1Button, "X1 Mouse Button" },
            { MouseButton.X2Button, "X2 Mouse Button" },
            { MouseButton.ScrollWheelUp, "Mouse Wheel Up" },
            { MouseButton.ScrollWheelDown, "Mouse Wheel Down" },
        };

        /// <summary>
        /// Dispatches on the mouse flag, so GetKey or GetMouseButton never receives the other kind
        /// of code and does not throw here.
        /// </summary>
        public static string GetShortDescription(int inputCode)
        {
            if (IsMouseButton(inputCode))
                return GetShortDescription(GetMouseButton(inputCode));

            return GetShortDescription(GetKey(inputCode));
        }

        public static string GetLongDescription(int inputCode)
        {
            if (IsMouseButton(inputCode))
                return GetLongDescription(GetMouseButton(inputCode));

            return GetLongDescription(GetKey(inputCode));
        }

        public static string GetShortDescription(Keys key)
        {
            string description;
            if (!ShortKeyDescriptions.TryGetValue(key, out description))
                description = key.ToString();
            return description;
        }

        public static string GetLongDescription(Keys key)
        {
            string description;
            if (!LongKeyDescriptions.TryGetValue(key, out description))
                description = key.ToString();
            return description;
        }

        public static string GetShortDescription(MouseButton button)
        {
            string description;
            if (!ShortMouseButtonDescriptions.TryGetValue(button, out description))
                description = button.ToString();
            return description;
        }

        public static string GetLongDescription(MouseButton button)
        {
            string description;
            if (!LongMouseButtonDescriptions.TryGetValue(button, out description))
                description = button.ToString();
            return description;
        }

        public static int GetInputCode(Keys key)
        {
            // Key codes are the raw enum value, with no flag added.
            return (int)key;
        }

        public static int GetInputCode(MouseButton mouseButton)
        {
            // For a button whose enum value is 2, the code is int.MinValue | 2, which is
            // -2147483646.
            return MouseButtonFlag | (int)mouseButton;
        }

        public static bool IsMouseButton(int inputCode)
        {
            // Tests only the sign bit, so every negative int counts as a mouse code, whatever its
            // other bits.
            return (inputCode & MouseButtonFlag) == MouseButtonFlag;
        }

        public static Keys GetKey(int inputCode)
        {
            // Throws ArgumentException for mouse codes so that a mouse binding is never read back
            // as a key.
            if (IsMouseButton(inputCode))
                throw new ArgumentException("Invalid key input code!");

            // For key codes the sign bit is already clear, so the mask leaves the value unchanged.
            return (Keys)(inputCode & InputCodeMask);
        }

        public static MouseButton GetMouseButton(int inputCode)
        {
            if (!IsMouseButton(inputCode))
                throw new ArgumentException("Invalid mouse button input code!");

            // Clears the flag, turning -2147483646 back into 2.
            return (MouseButton)(inputCode & InputCodeMask);
        }
    }
}
