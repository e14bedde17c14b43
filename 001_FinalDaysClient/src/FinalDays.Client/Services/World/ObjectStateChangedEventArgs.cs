/*
 * Carries an object and its new state when a world reports a local change, so the manager can copy
 * that state into the other worlds.
 */
using System;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server;

namespace FinalDays.Client.Services.World
{
    class ObjectStateChangedEventArgs : EventArgs
    {
        public GameObject GameObject { get; }
        public ObjectState State { get; }

        public ObjectStateChangedEventArgs(GameObject gameObject, ObjectState state)
        {
            GameObject = gameObject;
            State = state;
        }
    }
}
