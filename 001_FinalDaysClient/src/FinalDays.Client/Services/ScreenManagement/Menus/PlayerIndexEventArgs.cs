/*
 * Event data carrying the PlayerIndex that raised a menu event; MenuScreen's event-handler
 * OnCancel forwards it to cancel handling.
 */
using System;

using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.ScreenManagement.Menus
{
    class PlayerIndexEventArgs : EventArgs
    {
        private PlayerIndex playerIndex;

        public PlayerIndexEventArgs(PlayerIndex playerIndex)
        {
            this.playerIndex = playerIndex;
        }

        public PlayerIndex PlayerIndex => playerIndex;
    }
}
