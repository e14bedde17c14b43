using System;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server;

namespace FinalDays.Client.Services.World
{
    /// <summary>
    /// Contains arguments for an object event.
    /// </summary>
    internal class ObjectEventOccurredEventArgs : EventArgs
    {
        /// <summary>
        /// Gets the object of the event.
        /// </summary>
        public GameObject GameObject { get; private set; }

        /// <summary>
        /// Gets the event type.
        /// </summary>
        public ReliableObjectEventType EventType { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="ObjectEventOccurredEventArgs"/> class.
        /// </summary>
        /// <param name="gameObject">The object of the event.</param>
        /// <param name="eventType">The event type</param>
        public ObjectEventOccurredEventArgs(GameObject gameObject, ReliableObjectEventType eventType)
        {
            // Both values are stored as passed, with no check, so a null object reaches handlers
            // as null. The private setters fix them after construction.
            GameObject = gameObject;
            EventType = eventType;
        }
    }
}
