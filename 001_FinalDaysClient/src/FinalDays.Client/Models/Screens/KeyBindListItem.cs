/*
 * Represents one key-binding row. It keeps a reference to the caller's action-to-code dictionary
 * and reads and writes its own action's entry, so changes land directly in that shared map.
 */
using System.Collections.Generic;
using FinalDays.Client.Services.Input;

namespace FinalDays.Client.Models.Screens
{
    internal class KeyBindListItem
    {
        #region Private/Protected Fields

        private readonly Dictionary<ActionInputType, int> _actionInputs;

        #endregion

        public ActionInputType Action { get; }
        public string ActionDescription { get; }
        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException if Action has no entry.
        /// </summary>
        public int InputCode => _actionInputs[Action];
        public string InputDescription => KeyboardInputHelper.GetLongDescription(InputCode);


        public KeyBindListItem(string actionDescription, ActionInputType action, Dictionary<ActionInputType, int> actionInputs)
        {
            Action = action;
            _actionInputs = actionInputs;
            ActionDescription = actionDescription;
        }

        public void ChangeInput(int inputCode) => _actionInputs[Action] = inputCode;

        /// <summary>
        /// Stores code 0 through ChangeInput.
        /// </summary>
        public void ClearInput() => ChangeInput(0);
    }
}
