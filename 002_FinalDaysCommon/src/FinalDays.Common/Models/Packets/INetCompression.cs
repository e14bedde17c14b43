using Lidgren.Network;

namespace FinalDays.Common.Models.Packets
{
    /// <summary>
    /// Compresses server messages after their leading "compressed" flag bit.
    /// </summary>
    public interface INetCompression
    {
        bool TryCompress(NetOutgoingMessage msg);
        bool TryDecompress(NetIncomingMessage msg);
    }
}
