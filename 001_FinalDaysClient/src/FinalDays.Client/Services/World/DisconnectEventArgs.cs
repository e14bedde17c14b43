/*
 * Event data for a disconnect, holding a message and whether a connection had been made, both
 * fixed at construction.
 */
using System;

namespace FinalDays.Client.Services.World
{
	class DisconnectEventArgs : EventArgs
	{
		public string Message { get; private set; }
		public bool WasConnected { get; private set; }

		/// <summary>
		/// Callers that omit wasConnected get false.
		/// </summary>
		public DisconnectEventArgs(string message, bool wasConnected = false)
		{
			Message = message;
			WasConnected = wasConnected;
		}
	}
}
