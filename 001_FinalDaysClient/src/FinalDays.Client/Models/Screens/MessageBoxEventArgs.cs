/*
 * Carries which player answered a message box and the zero-based index of the option they chose,
 * which defaults to the first option when none is given.
 */
using FinalDays.Client.Services.ScreenManagement.Menus;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    internal class MessageBoxEventArgs : PlayerIndexEventArgs
    {
        public int OptionIndex { get; }

        public MessageBoxEventArgs(PlayerIndex playerIndex, int optionIndex = 0) : base(playerIndex)
        {
            OptionIndex = optionIndex;
        }
    }
}
