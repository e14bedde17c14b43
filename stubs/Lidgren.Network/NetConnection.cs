// Replacement for Lidgren.Network, written for Final Days from the game's calls: NetConnection, one remote end of a
// peer, with its handshake state, round-trip time, statistics and per-channel reliability state.
using System;
using System.Collections.Generic;
using System.Net;

namespace Lidgren.Network
{
    public class NetConnection
    {
        private readonly NetPeer _peer;

        internal NetConnection(NetPeer peer, IPEndPoint remoteEndPoint)
        {
            _peer = peer;
            RemoteEndPoint = remoteEndPoint;
            Statistics = new NetConnectionStatistics();
            LastHeardAt = NetTime.Now;
        }

        public NetPeer Peer => _peer;

        public IPEndPoint RemoteEndPoint { get; }

        public long RemoteUniqueIdentifier { get; internal set; }

        /// <summary>Smoothed round-trip time in seconds (0 until the first measurement).</summary>
        public float AverageRoundtripTime { get; internal set; }

        public NetConnectionStatus Status { get; internal set; } = NetConnectionStatus.None;

        public NetConnectionStatistics Statistics { get; }

        /// <summary>Free slot for the game (the server keeps its per-player object here).</summary>
        public object Tag { get; set; }

        /// <summary>The hail the other end sent: the client's connect hail on the server, the approval hail on the client.</summary>
        public NetIncomingMessage RemoteHailMessage { get; internal set; }

        /// <summary>Accepts a pending connection (ConnectionApproval must be enabled on the server).</summary>
        public void Approve() => _peer.ApproveConnection(this, null);

        /// <summary>Accepts a pending connection and sends the given hail back; the client reads it as RemoteHailMessage.</summary>
        public void Approve(NetOutgoingMessage localHail) => _peer.ApproveConnection(this, localHail);

        public void Deny() => Deny(string.Empty);

        public void Deny(string reason) => _peer.DenyConnection(this, reason);

        /// <summary>Closes the connection; the other end gets a Disconnected status change carrying the reason.</summary>
        public void Disconnect(string byeMessage) => _peer.DisconnectConnection(this, byeMessage, true);

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetDeliveryMethod method, int sequenceChannel) =>
            _peer.SendMessage(msg, this, method, sequenceChannel);

        public override string ToString() =>
            "[NetConnection to " + RemoteEndPoint + " " + Status + "]";

        // ---- state used by NetPeer (always under the peer's lock) --------------------------------------------

        internal double LastHeardAt;
        internal double NextPingAt;
        internal double NextHandshakeAt;
        internal double HandshakeSentAt;
        internal int HandshakeAttempts;
        internal byte[] LocalHailData;
        internal int LocalHailBits = -1;

        internal readonly Dictionary<int, uint> NextSendSequence = new Dictionary<int, uint>();
        internal readonly Dictionary<FragmentKey, PendingFragment> Unacknowledged = new Dictionary<FragmentKey, PendingFragment>();
        internal readonly Dictionary<int, ReceiveChannel> ReceiveChannels = new Dictionary<int, ReceiveChannel>();
        internal readonly List<FragmentKey> AcksToSend = new List<FragmentKey>();

        internal double ResendDelay => Math.Clamp(0.03 + AverageRoundtripTime * 2.0, 0.05, 1.0);

        internal uint TakeSendSequence(int channelKey)
        {
            NextSendSequence.TryGetValue(channelKey, out uint seq);
            NextSendSequence[channelKey] = seq + 1;
            return seq;
        }

        internal ReceiveChannel GetReceiveChannel(int channelKey)
        {
            if (!ReceiveChannels.TryGetValue(channelKey, out ReceiveChannel channel))
            {
                channel = new ReceiveChannel();
                ReceiveChannels[channelKey] = channel;
            }
            return channel;
        }

        internal void AddRoundtripSample(double seconds)
        {
            AverageRoundtripTime = AverageRoundtripTime <= 0f
                ? (float)seconds
                : (float)(AverageRoundtripTime * 0.7 + seconds * 0.3);
        }
    }

    /// <summary>Identifies one datagram of one message: channel key (method * 256 + channel), sequence number, fragment.</summary>
    internal readonly record struct FragmentKey(int ChannelKey, uint Sequence, ushort Fragment);

    internal sealed class PendingFragment
    {
        public byte[] Datagram;
        public int Length;
        public double NextResendAt;
        public int Resends;
    }

    /// <summary>What one side has received on one (delivery method, channel) pair.</summary>
    internal sealed class ReceiveChannel
    {
        /// <summary>Ordered: next sequence to deliver. Unordered: every lower sequence was received. Sequenced: one past the newest delivered.</summary>
        public uint Next;
        public readonly HashSet<uint> ReceivedAhead = new HashSet<uint>();
        public readonly Dictionary<uint, NetIncomingMessage> HeldBack = new Dictionary<uint, NetIncomingMessage>();
        public readonly Dictionary<uint, Reassembly> Partial = new Dictionary<uint, Reassembly>();
    }

    /// <summary>A message that arrives in several datagrams, put back together as the fragments come in.</summary>
    internal sealed class Reassembly
    {
        public byte[] Data;
        public bool[] Received;
        public int Missing;
        public int TotalBits;
        public double StartedAt;
    }
}
