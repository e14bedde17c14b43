/*
 * Shows a message box whose only menu entry is a text field that starts in edit mode. Submitted
 * text goes through the optional validator. Rejected text keeps the box open, while accepted text
 * is stored in Value and accepts the box as option 0. Cancelling the field cancels the box. Update
 * hands device input to the field only while this screen has focus.
 */
using System;
using FinalDays.Client.Services.ScreenManagement.Menus;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    class InputBoxScreen : MessageBoxScreen
    {
        /// <summary>
        /// Cast sentinel used when no controlling player is set; it is passed to entry selection
        /// and to the accept and cancel calls.
        /// </summary>
        const PlayerIndex AnyPlayer = (PlayerIndex)(-1);

        readonly Func<string, bool> _validationFunc;
        readonly TextMenuEntry _textMenuEntry;

        public string Value { get; private set; }

        public InputBoxScreen(string message, string initialValue = "", Func<string, bool> validationFunc = null, int maxLength = 0, bool isPassword = false)
            : base(message, false, false, "OK", "Cancel")
        {
            _validationFunc = validationFunc;

            _textMenuEntry = new TextMenuEntry(
                "",
                initialValue,
                maxLength,
                isPassword,
                true
            );

            AddMenuEntry(_textMenuEntry);

            _textMenuEntry.ValueChanged += ValueChanged;
            _textMenuEntry.ValueCancelled += ValueCancelled;
            // Selecting the entry during construction puts the field straight into editing.
            _textMenuEntry.OnSelectEntry(ControllingPlayer ?? AnyPlayer);
        }

        void ValueChanged(object sender, TextValueChangedEventArgs e)
        {
            if (_validationFunc != null && !_validationFunc(e.Value))
            {
                return;
            }

            Value = e.Value;
            MessageBoxAccepted(ControllingPlayer ?? AnyPlayer, 0);
        }

        void ValueCancelled(object sender, EventArgs e)
        {
            MessageBoxCancelled(ControllingPlayer ?? AnyPlayer);
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            if (IsExiting)
            {
                return;
            }

            // Steal device input from the parent menu screen
            if (!otherScreenHasFocus && !_textMenuEntry.IsControllingInput)
            {
                _textMenuEntry.ForceEditMode(true);
            }
            // Give back device input to the parent menu screen
            else if (otherScreenHasFocus && _textMenuEntry.IsControllingInput)
            {
                _textMenuEntry.ForceEditMode(false);
            }
        }
    }
}
