using FinalDays.Common.Models.Packets.Server;

namespace FinalDays.Client.Models.GameObjects
{
    /// <summary>
    /// A game object that reacts to the reliable events the server sends for it.
    /// </summary>
    interface IProcessableEvents
    {
        void ProcessEvent(ReliableObjectEventType eventType);
    }
}
