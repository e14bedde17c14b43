// Replacement for Lidgren.Network, written for Final Days from the game's calls: the outgoing and incoming message
// types and the enums that describe them.
using System.Net;

namespace Lidgren.Network
{
    /// <summary>A message built by the game and handed to NetPeer.SendMessage (or used as a hail / discovery payload).</summary>
    public sealed class NetOutgoingMessage : NetBuffer
    {
        internal NetOutgoingMessage(int initialCapacityBytes) : base(initialCapacityBytes)
        {
        }

        public override string ToString() => "[NetOutgoingMessage " + LengthBytes + " bytes]";
    }

    /// <summary>A message handed to the game by NetPeer.ReadMessage.</summary>
    public sealed class NetIncomingMessage : NetBuffer
    {
        internal NetIncomingMessage(NetIncomingMessageType type, byte[] data, int lengthBits) : base(0)
        {
            MessageType = type;
            Data = data;
            LengthBits = lengthBits;
        }

        public NetIncomingMessageType MessageType { get; internal set; }

        /// <summary>The connection the message came from; null for unconnected messages (discovery).</summary>
        public NetConnection SenderConnection { get; internal set; }

        public IPEndPoint SenderEndPoint { get; internal set; }

        /// <summary>When the datagram arrived, on the NetTime.Now clock (seconds).</summary>
        public double ReceiveTime { get; internal set; }

        public NetDeliveryMethod DeliveryMethod { get; internal set; }

        public int SequenceChannel { get; internal set; }

        public override string ToString() => "[NetIncomingMessage " + MessageType + " " + LengthBytes + " bytes]";
    }

    public enum NetIncomingMessageType
    {
        Error,
        StatusChanged,
        UnconnectedData,
        ConnectionApproval,
        Data,
        Receipt,
        DiscoveryRequest,
        DiscoveryResponse,
        VerboseDebugMessage,
        DebugMessage,
        WarningMessage,
        ErrorMessage,
        NatIntroductionSuccess,
        ConnectionLatencyUpdated
    }

    public enum NetDeliveryMethod : byte
    {
        Unknown = 0,
        /// <summary>May be lost, duplicated or reordered.</summary>
        Unreliable = 1,
        /// <summary>May be lost; older messages arriving after newer ones on the channel are dropped.</summary>
        UnreliableSequenced = 2,
        /// <summary>Acknowledged and resent until it arrives; delivered once, in any order.</summary>
        ReliableUnordered = 3,
        /// <summary>Acknowledged and resent; only the newest message on the channel is delivered.</summary>
        ReliableSequenced = 4,
        /// <summary>Acknowledged and resent; delivered once, in send order per channel.</summary>
        ReliableOrdered = 5
    }

    public enum NetConnectionStatus : byte
    {
        None,
        InitiatedConnect,
        ReceivedInitiation,
        RespondedAwaitingApproval,
        RespondedConnect,
        Connected,
        Disconnecting,
        Disconnected
    }

    public enum NetSendResult
    {
        FailedNotConnected,
        Sent,
        Queued,
        Dropped
    }

    public enum NetPeerStatus
    {
        NotRunning,
        Starting,
        Running,
        ShutdownRequested
    }
}
