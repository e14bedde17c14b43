using FinalDays.Client.Services.Input;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.ScreenManagement
{
    /// <summary>
    /// Menu navigation queries, answered from the controllers' menu actions.
    /// </summary>
    class MenuInputState
    {
        public bool IsMenuUp(PlayerIndex? controllingPlayer)
        {
            return ActionInputHandler.WasActionJustPressed(ActionInputType.MenuUp, controllingPlayer, out _);
        }

        public bool IsMenuDown(PlayerIndex? controllingPlayer)
        {
            return ActionInputHandler.WasActionJustPressed(ActionInputType.MenuDown, controllingPlayer, out _);
        }

        public bool IsMenuLeft(PlayerIndex? controllingPlayer)
        {
            return ActionInputHandler.WasActionJustPressed(ActionInputType.MenuLeft, controllingPlayer, out _);
        }

        public bool IsMenuRight(PlayerIndex? controllingPlayer)
        {
            return ActionInputHandler.WasActionJustPressed(ActionInputType.MenuRight, controllingPlayer, out _);
        }

        public bool IsMenuSelect(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            return ActionInputHandler.WasActionJustPressed(ActionInputType.MenuSelect, controllingPlayer, out playerIndex);
        }

        public bool IsMenuCancel(PlayerIndex? controllingPlayer, out PlayerIndex playerIndex)
        {
            return ActionInputHandler.WasActionJustPressed(ActionInputType.MenuCancel, controllingPlayer, out playerIndex);
        }
    }
}
