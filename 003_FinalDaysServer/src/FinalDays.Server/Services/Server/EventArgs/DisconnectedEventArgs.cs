/*
 * Carries the id of whatever disconnected, for disconnect event handlers.
 */
using System;

namespace FinalDays.Server.Services.Server.EventArgs
{
    internal class DisconnectedEventArgs : System.EventArgs
    {
        public long Id { get; private set; }

        public DisconnectedEventArgs(long id) { Id = id; }
    }
}
