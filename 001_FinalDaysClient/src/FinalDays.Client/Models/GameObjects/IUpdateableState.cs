using FinalDays.Common.Models.Packets.Server;

namespace FinalDays.Client.Models.GameObjects
{
    /// <summary>
    /// A game object that shows the states the server sends for it.
    /// </summary>
    interface IUpdateableState
    {
        void UpdateState(ObjectState state);
    }
}
