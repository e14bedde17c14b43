// Replacement for Lidgren.Network, written for Final Days from the game's calls: NetPeer, a UDP socket with a
// background thread that handles handshakes, acknowledgements, resends, pings, time-outs and discovery, and a
// queue of incoming messages that the game drains with ReadMessage.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Lidgren.Network
{
    public class NetPeer
    {
        // Datagram layout: [uint app hash][byte kind][body]. Bodies are described next to the kinds.
        private enum PacketKind : byte
        {
            Connect = 1,            // long unique id, bool has hail, uint hail bits, hail bytes
            ConnectResponse = 2,    // same as Connect
            Disconnect = 3,         // string reason
            Data = 4,               // byte method, byte channel, uint seq, ushort fragment, ushort count, ushort fragment size, uint total bits, bytes
            Ack = 5,                // ushort count, then per entry: byte method, byte channel, uint seq, ushort fragment
            Ping = 6,               // double local send time
            Pong = 7,               // double echoed send time
            DiscoveryRequest = 8,   // uint bits, bytes
            DiscoveryResponse = 9   // uint bits, bytes
        }

        private const int HeaderBytes = 5;
        private const int DataHeaderBytes = HeaderBytes + 1 + 1 + 4 + 2 + 2 + 2 + 4;
        private const int MaxAcksPerDatagram = 150;
        private const int MaxUnfragmentedBytes = 60000;

        private readonly object _sync = new object();
        private readonly ConcurrentQueue<NetIncomingMessage> _incoming = new ConcurrentQueue<NetIncomingMessage>();
        private readonly Dictionary<IPEndPoint, NetConnection> _connections = new Dictionary<IPEndPoint, NetConnection>();
        private readonly uint _appHash;
        private Socket _socket;
        private Thread _thread;
        private volatile bool _running;

        public NetPeer(NetPeerConfiguration config)
        {
            Configuration = config ?? throw new ArgumentNullException(nameof(config));
            _appHash = HashIdentifier(config.AppIdentifier);
            long id;
            do id = Random.Shared.NextInt64(long.MinValue, long.MaxValue); while (id == 0);
            UniqueIdentifier = id;
            Statistics = new NetPeerStatistics();
            MessageReceivedEvent = new AutoResetEvent(false);
        }

        public NetPeerConfiguration Configuration { get; }

        /// <summary>Random identifier of this peer, sent to the other side as its RemoteUniqueIdentifier.</summary>
        public long UniqueIdentifier { get; }

        public NetPeerStatistics Statistics { get; }

        public NetPeerStatus Status { get; private set; } = NetPeerStatus.NotRunning;

        /// <summary>The local port actually bound (after Start).</summary>
        public int Port { get; private set; }

        /// <summary>Signalled whenever a message is queued for ReadMessage.</summary>
        public AutoResetEvent MessageReceivedEvent { get; }

        /// <summary>The connections that are currently connected.</summary>
        public List<NetConnection> Connections
        {
            get
            {
                lock (_sync)
                {
                    return _connections.Values.Where(c => c.Status == NetConnectionStatus.Connected).ToList();
                }
            }
        }

        public int ConnectionsCount => Connections.Count;

        // ---- lifetime ----------------------------------------------------------------------------------------

        public void Start()
        {
            if (_running) return;
            Status = NetPeerStatus.Starting;
            var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.ReceiveBufferSize = Configuration.ReceiveBufferSize;
            socket.SendBufferSize = Configuration.SendBufferSize;
            socket.Bind(new IPEndPoint(Configuration.LocalAddress ?? IPAddress.Any, Configuration.Port));
            _socket = socket;
            Port = ((IPEndPoint)socket.LocalEndPoint).Port;

            _running = true;
            _thread = new Thread(NetworkLoop)
            {
                IsBackground = true,
                Name = "Lidgren network thread (" + Configuration.AppIdentifier + ":" + Port + ")"
            };
            _thread.Start();
            Status = NetPeerStatus.Running;
        }

        /// <summary>Disconnects every connection with the given reason and closes the socket.</summary>
        public void Shutdown(string bye)
        {
            if (!_running) return;
            Status = NetPeerStatus.ShutdownRequested;
            lock (_sync)
            {
                foreach (NetConnection connection in _connections.Values.ToList())
                {
                    DisconnectConnection(connection, bye, true);
                }
            }
            _running = false;
            if (_thread != null && _thread != Thread.CurrentThread) _thread.Join(1000);
            _socket?.Close();
            _socket = null;
            Status = NetPeerStatus.NotRunning;
        }

        // ---- messages for the game ---------------------------------------------------------------------------

        public NetOutgoingMessage CreateMessage() => new NetOutgoingMessage(16);

        public NetOutgoingMessage CreateMessage(int initialCapacity) => new NetOutgoingMessage(initialCapacity);

        /// <summary>Returns the next queued message, or null when there is none. Never blocks.</summary>
        public NetIncomingMessage ReadMessage()
        {
            return _incoming.TryDequeue(out NetIncomingMessage msg) ? msg : null;
        }

        /// <summary>Messages are garbage collected here; kept for the callers.</summary>
        public void Recycle(NetIncomingMessage msg)
        {
        }

        // ---- connecting ------------------------------------------------------------------------------------

        public NetConnection Connect(string host, int port) => Connect(NetUtility.Resolve(host, port), null);

        public NetConnection Connect(string host, int port, NetOutgoingMessage hailMessage) =>
            Connect(NetUtility.Resolve(host, port), hailMessage);

        public NetConnection Connect(IPEndPoint remoteEndPoint) => Connect(remoteEndPoint, null);

        public virtual NetConnection Connect(IPEndPoint remoteEndPoint, NetOutgoingMessage hailMessage)
        {
            if (!_running) throw new NetException("Must call Start() first");
            if (remoteEndPoint == null) throw new ArgumentNullException(nameof(remoteEndPoint));
            remoteEndPoint = NormaliseEndPoint(remoteEndPoint);
            lock (_sync)
            {
                if (_connections.TryGetValue(remoteEndPoint, out NetConnection existing) &&
                    existing.Status != NetConnectionStatus.Disconnected)
                {
                    throw new NetException("Already connected to that endpoint");
                }

                var connection = new NetConnection(this, remoteEndPoint);
                SetLocalHail(connection, hailMessage);
                _connections[remoteEndPoint] = connection;
                SetStatus(connection, NetConnectionStatus.InitiatedConnect, "Connecting");
                connection.NextHandshakeAt = NetTime.Now;
                Heartbeat(connection, NetTime.Now);
                return connection;
            }
        }

        internal void ApproveConnection(NetConnection connection, NetOutgoingMessage localHail)
        {
            lock (_sync)
            {
                if (connection.Status != NetConnectionStatus.RespondedAwaitingApproval) return;
                SetLocalHail(connection, localHail);
                SendHandshake(connection, PacketKind.ConnectResponse);
                connection.LastHeardAt = NetTime.Now;
                SetStatus(connection, NetConnectionStatus.Connected, "Connected");
                SendPing(connection, NetTime.Now);
            }
        }

        internal void DenyConnection(NetConnection connection, string reason)
        {
            lock (_sync)
            {
                if (connection.Status != NetConnectionStatus.RespondedAwaitingApproval) return;
                SendDisconnect(connection, reason);
                connection.Status = NetConnectionStatus.Disconnected;
                _connections.Remove(connection.RemoteEndPoint);
            }
        }

        internal void DisconnectConnection(NetConnection connection, string reason, bool tellRemote)
        {
            lock (_sync)
            {
                if (connection.Status == NetConnectionStatus.Disconnected || connection.Status == NetConnectionStatus.None) return;
                if (tellRemote)
                {
                    // Unacknowledged: sent a few times; the other side times out should all of them be lost.
                    for (int i = 0; i < 3; i++) SendDisconnect(connection, reason);
                }
                connection.Unacknowledged.Clear();
                if (_connections.TryGetValue(connection.RemoteEndPoint, out NetConnection known) && known == connection)
                {
                    _connections.Remove(connection.RemoteEndPoint);
                }
                SetStatus(connection, NetConnectionStatus.Disconnected, reason ?? string.Empty);
            }
        }

        // ---- sending -----------------------------------------------------------------------------------------

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method) =>
            SendMessage(msg, recipient, method, 0);

        public NetSendResult SendMessage(NetOutgoingMessage msg, NetConnection recipient, NetDeliveryMethod method, int sequenceChannel)
        {
            if (msg == null) throw new ArgumentNullException(nameof(msg));
            if (recipient == null) throw new ArgumentNullException(nameof(recipient));
            CheckChannel(method, sequenceChannel);
            lock (_sync)
            {
                if (!_running || recipient.Status != NetConnectionStatus.Connected) return NetSendResult.FailedNotConnected;
                SendData(recipient, msg, method, sequenceChannel);
                return NetSendResult.Sent;
            }
        }

        public void SendMessage(NetOutgoingMessage msg, IList<NetConnection> recipients, NetDeliveryMethod method, int sequenceChannel)
        {
            if (msg == null) throw new ArgumentNullException(nameof(msg));
            if (recipients == null) throw new ArgumentNullException(nameof(recipients));
            CheckChannel(method, sequenceChannel);
            lock (_sync)
            {
                if (!_running) return;
                foreach (NetConnection recipient in recipients)
                {
                    if (recipient != null && recipient.Status == NetConnectionStatus.Connected)
                    {
                        SendData(recipient, msg, method, sequenceChannel);
                    }
                }
            }
        }

        private static void CheckChannel(NetDeliveryMethod method, int sequenceChannel)
        {
            if (method == NetDeliveryMethod.Unknown) throw new NetException("Delivery method must be set");
            if (sequenceChannel < 0 || sequenceChannel > 31) throw new NetException("Sequence channel must be 0..31");
        }

        private void SendData(NetConnection connection, NetOutgoingMessage msg, NetDeliveryMethod method, int channel)
        {
            int channelKey = ((int)method << 8) | channel;
            uint seq = connection.TakeSendSequence(channelKey);
            int totalBits = msg.LengthBits;
            int totalBytes = msg.LengthBytes;
            int fragmentSize = Math.Max(64, Configuration.MaximumTransmissionUnit - DataHeaderBytes);
            int count = Math.Max(1, (totalBytes + fragmentSize - 1) / fragmentSize);
            if (count > ushort.MaxValue) throw new NetException("Message too large: " + totalBytes + " bytes");
            bool reliable = IsReliable(method);
            double now = NetTime.Now;

            for (int i = 0; i < count; i++)
            {
                int offset = i * fragmentSize;
                int chunk = Math.Min(fragmentSize, totalBytes - offset);
                NetBuffer datagram = NewDatagram(PacketKind.Data, DataHeaderBytes + chunk);
                datagram.Write((byte)method);
                datagram.Write((byte)channel);
                datagram.Write(seq);
                datagram.Write((ushort)i);
                datagram.Write((ushort)count);
                datagram.Write((ushort)fragmentSize);
                datagram.Write((uint)totalBits);
                if (chunk > 0) datagram.Write(msg.Data, offset, chunk);
                SendDatagram(datagram.Data, datagram.LengthBytes, connection.RemoteEndPoint, connection);

                if (reliable)
                {
                    connection.Unacknowledged[new FragmentKey(channelKey, seq, (ushort)i)] = new PendingFragment
                    {
                        Datagram = datagram.Data,
                        Length = datagram.LengthBytes,
                        NextResendAt = now + connection.ResendDelay
                    };
                }
            }
        }

        private static bool IsReliable(NetDeliveryMethod method) =>
            method == NetDeliveryMethod.ReliableOrdered ||
            method == NetDeliveryMethod.ReliableSequenced ||
            method == NetDeliveryMethod.ReliableUnordered;

        // ---- discovery ---------------------------------------------------------------------------------------

        /// <summary>Asks servers on this machine listening on serverPort to answer (sent to 127.0.0.1, not broadcast).</summary>
        public void DiscoverLocalPeers(int serverPort)
        {
            SendUnconnected(PacketKind.DiscoveryRequest, null, new IPEndPoint(IPAddress.Loopback, serverPort));
        }

        public void DiscoverKnownPeer(IPEndPoint endPoint)
        {
            if (endPoint == null) throw new ArgumentNullException(nameof(endPoint));
            SendUnconnected(PacketKind.DiscoveryRequest, null, NormaliseEndPoint(endPoint));
        }

        public bool DiscoverKnownPeer(string host, int serverPort)
        {
            IPEndPoint endPoint;
            try
            {
                endPoint = NetUtility.Resolve(host, serverPort);
            }
            catch (Exception)
            {
                return false;
            }
            DiscoverKnownPeer(endPoint);
            return true;
        }

        /// <summary>Answers a DiscoveryRequest; the asker gets a DiscoveryResponse message with this payload.</summary>
        public void SendDiscoveryResponse(NetOutgoingMessage msg, IPEndPoint recipient)
        {
            if (recipient == null) throw new ArgumentNullException(nameof(recipient));
            SendUnconnected(PacketKind.DiscoveryResponse, msg, NormaliseEndPoint(recipient));
        }

        private void SendUnconnected(PacketKind kind, NetOutgoingMessage msg, IPEndPoint recipient)
        {
            if (!_running) throw new NetException("Must call Start() first");
            int bytes = msg?.LengthBytes ?? 0;
            if (bytes > MaxUnfragmentedBytes) throw new NetException("Unconnected message too large: " + bytes + " bytes");
            NetBuffer datagram = NewDatagram(kind, 4 + bytes);
            datagram.Write((uint)(msg?.LengthBits ?? 0));
            if (bytes > 0) datagram.Write(msg.Data, 0, bytes);
            lock (_sync)
            {
                SendDatagram(datagram.Data, datagram.LengthBytes, recipient, null);
            }
        }

        // ---- network thread ----------------------------------------------------------------------------------

        private void NetworkLoop()
        {
            var buffer = new byte[65536];
            while (_running)
            {
                Socket socket = _socket;
                if (socket == null) break;
                try
                {
                    if (socket.Poll(2000, SelectMode.SelectRead))
                    {
                        while (_running && socket.Available > 0)
                        {
                            EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                            int length = socket.ReceiveFrom(buffer, ref from);
                            var sender = (IPEndPoint)from;
                            HandleDatagram(buffer, length, new IPEndPoint(sender.Address, sender.Port));
                        }
                    }
                }
                catch (SocketException)
                {
                    // e.g. an ICMP "port unreachable" reported on the next receive; keep going.
                }
                catch (ObjectDisposedException)
                {
                    break;
                }

                lock (_sync)
                {
                    if (!_running) break;
                    double now = NetTime.Now;
                    foreach (NetConnection connection in _connections.Values.ToList())
                    {
                        Heartbeat(connection, now);
                    }
                }
            }
        }

        private void Heartbeat(NetConnection connection, double now)
        {
            switch (connection.Status)
            {
                case NetConnectionStatus.InitiatedConnect:
                    if (now >= connection.NextHandshakeAt)
                    {
                        if (connection.HandshakeAttempts >= Configuration.MaximumHandshakeAttempts)
                        {
                            DisconnectConnection(connection, "Failed to establish connection - no response from remote host", true);
                            return;
                        }
                        connection.HandshakeAttempts++;
                        connection.HandshakeSentAt = now;
                        connection.NextHandshakeAt = now + Configuration.ResendHandshakeInterval;
                        SendHandshake(connection, PacketKind.Connect);
                    }
                    return;

                case NetConnectionStatus.RespondedAwaitingApproval:
                    if (now - connection.LastHeardAt > Configuration.ConnectionTimeout)
                    {
                        DisconnectConnection(connection, "Connection timed out", false);
                    }
                    return;

                case NetConnectionStatus.Connected:
                    if (now - connection.LastHeardAt > Configuration.ConnectionTimeout)
                    {
                        DisconnectConnection(connection, "Connection timed out", false);
                        return;
                    }
                    FlushAcks(connection);
                    foreach (PendingFragment pending in connection.Unacknowledged.Values)
                    {
                        if (now < pending.NextResendAt) continue;
                        SendDatagram(pending.Datagram, pending.Length, connection.RemoteEndPoint, connection);
                        pending.Resends++;
                        pending.NextResendAt = now + connection.ResendDelay * Math.Min(1 + pending.Resends / 2.0, 4.0);
                        connection.Statistics.ResentMessages++;
                        Statistics.ResentMessages++;
                    }
                    if (now >= connection.NextPingAt) SendPing(connection, now);
                    PurgeStalePartials(connection, now);
                    return;
            }
        }

        private void PurgeStalePartials(NetConnection connection, double now)
        {
            foreach (ReceiveChannel channel in connection.ReceiveChannels.Values)
            {
                if (channel.Partial.Count == 0) continue;
                foreach (uint seq in channel.Partial.Where(p => now - p.Value.StartedAt > Configuration.ConnectionTimeout).Select(p => p.Key).ToList())
                {
                    channel.Partial.Remove(seq);
                }
            }
        }

        private void HandleDatagram(byte[] buffer, int length, IPEndPoint sender)
        {
            if (length < HeaderBytes) return;
            var packet = new NetBuffer(0) { Data = buffer, LengthBits = length * 8 };
            if (packet.ReadUInt32() != _appHash) return;
            var kind = (PacketKind)packet.ReadByte();
            double now = NetTime.Now;

            lock (_sync)
            {
                Statistics.ReceivedBytes += length;
                Statistics.ReceivedPackets++;
                _connections.TryGetValue(sender, out NetConnection connection);
                if (connection != null)
                {
                    connection.Statistics.ReceivedBytes += length;
                    connection.Statistics.ReceivedPackets++;
                    connection.LastHeardAt = now;
                }

                switch (kind)
                {
                    case PacketKind.Connect:
                        HandleConnect(packet, sender, connection, now);
                        break;
                    case PacketKind.ConnectResponse:
                        if (connection != null && connection.Status == NetConnectionStatus.InitiatedConnect)
                        {
                            ReadHandshake(packet, connection, now);
                            connection.AddRoundtripSample(now - connection.HandshakeSentAt);
                            SetStatus(connection, NetConnectionStatus.Connected, "Connected");
                            SendPing(connection, now);
                        }
                        break;
                    case PacketKind.Disconnect:
                        if (connection != null) DisconnectConnection(connection, packet.ReadString(), false);
                        break;
                    case PacketKind.Data:
                        if (connection != null && connection.Status == NetConnectionStatus.Connected) HandleData(packet, connection, now);
                        break;
                    case PacketKind.Ack:
                        if (connection != null) HandleAcks(packet, connection);
                        break;
                    case PacketKind.Ping:
                        if (connection != null && connection.Status == NetConnectionStatus.Connected)
                        {
                            NetBuffer pong = NewDatagram(PacketKind.Pong, 8);
                            pong.Write(packet.ReadDouble());
                            SendDatagram(pong.Data, pong.LengthBytes, sender, connection);
                        }
                        break;
                    case PacketKind.Pong:
                        if (connection != null && connection.Status == NetConnectionStatus.Connected)
                        {
                            double sentAt = packet.ReadDouble();
                            if (sentAt <= now && sentAt > now - 60)
                            {
                                connection.AddRoundtripSample(now - sentAt);
                                if (Configuration.IsMessageTypeEnabled(NetIncomingMessageType.ConnectionLatencyUpdated))
                                {
                                    var latency = new NetBuffer(4);
                                    latency.Write(connection.AverageRoundtripTime);
                                    Enqueue(new NetIncomingMessage(NetIncomingMessageType.ConnectionLatencyUpdated, latency.Data, latency.LengthBits)
                                    {
                                        SenderConnection = connection,
                                        SenderEndPoint = sender,
                                        ReceiveTime = now
                                    });
                                }
                            }
                        }
                        break;
                    case PacketKind.DiscoveryRequest:
                        QueueUnconnected(NetIncomingMessageType.DiscoveryRequest, packet, sender, now);
                        break;
                    case PacketKind.DiscoveryResponse:
                        QueueUnconnected(NetIncomingMessageType.DiscoveryResponse, packet, sender, now);
                        break;
                }
            }
        }

        private void HandleConnect(NetBuffer packet, IPEndPoint sender, NetConnection connection, double now)
        {
            if (connection != null)
            {
                // A repeated attempt: answer again if the first answer was lost.
                long start = packet.Position;
                long remoteId = packet.ReadInt64();
                packet.Position = start;
                if (connection.Status == NetConnectionStatus.Connected && remoteId == connection.RemoteUniqueIdentifier)
                {
                    SendHandshake(connection, PacketKind.ConnectResponse);
                }
                return;
            }
            if (!Configuration.AcceptIncomingConnections) return;

            connection = new NetConnection(this, sender);
            if (_connections.Values.Count(c => c.Status != NetConnectionStatus.Disconnected) >= Configuration.MaximumConnections)
            {
                SendDisconnect(connection, "Server full");
                return;
            }

            connection.Statistics.ReceivedBytes += packet.LengthBytes;
            connection.Statistics.ReceivedPackets++;
            ReadHandshake(packet, connection, now);
            _connections[sender] = connection;

            if (Configuration.IsMessageTypeEnabled(NetIncomingMessageType.ConnectionApproval))
            {
                SetStatus(connection, NetConnectionStatus.RespondedAwaitingApproval, "Awaiting approval");
                NetIncomingMessage hail = connection.RemoteHailMessage;
                var approval = new NetIncomingMessage(NetIncomingMessageType.ConnectionApproval,
                    hail != null ? (byte[])hail.Data.Clone() : Array.Empty<byte>(), hail?.LengthBits ?? 0)
                {
                    SenderConnection = connection,
                    SenderEndPoint = sender,
                    ReceiveTime = now
                };
                Enqueue(approval);
            }
            else
            {
                connection.Status = NetConnectionStatus.RespondedAwaitingApproval;
                ApproveConnection(connection, null);
            }
        }

        private void HandleData(NetBuffer packet, NetConnection connection, double now)
        {
            var method = (NetDeliveryMethod)packet.ReadByte();
            int channelNumber = packet.ReadByte();
            uint seq = packet.ReadUInt32();
            ushort fragment = packet.ReadUInt16();
            ushort count = packet.ReadUInt16();
            ushort fragmentSize = packet.ReadUInt16();
            int totalBits = (int)packet.ReadUInt32();
            if (method == NetDeliveryMethod.Unknown || method > NetDeliveryMethod.ReliableOrdered || channelNumber > 31) return;
            if (count == 0 || fragment >= count || totalBits < 0) return;
            int channelKey = ((int)method << 8) | channelNumber;
            int chunkOffset = (int)(packet.Position / 8);
            int chunkLength = packet.LengthBytes - chunkOffset;

            if (IsReliable(method)) connection.AcksToSend.Add(new FragmentKey(channelKey, seq, fragment));

            ReceiveChannel channel = connection.GetReceiveChannel(channelKey);
            if (IsAlreadyReceived(method, channel, seq)) return;

            int totalBytes = NetUtility.BytesToHoldBits(totalBits);
            byte[] data;
            if (count == 1)
            {
                if (chunkLength < totalBytes) return;
                data = new byte[totalBytes];
                Buffer.BlockCopy(packet.Data, chunkOffset, data, 0, totalBytes);
            }
            else
            {
                if (!channel.Partial.TryGetValue(seq, out Reassembly partial))
                {
                    partial = new Reassembly
                    {
                        Data = new byte[totalBytes],
                        Received = new bool[count],
                        Missing = count,
                        TotalBits = totalBits,
                        StartedAt = now
                    };
                    channel.Partial[seq] = partial;
                }
                int offset = fragment * fragmentSize;
                if (partial.Received.Length != count || partial.TotalBits != totalBits || offset + chunkLength > totalBytes) return;
                if (partial.Received[fragment]) return;
                Buffer.BlockCopy(packet.Data, chunkOffset, partial.Data, offset, chunkLength);
                partial.Received[fragment] = true;
                if (--partial.Missing > 0) return;
                channel.Partial.Remove(seq);
                data = partial.Data;
            }

            var msg = new NetIncomingMessage(NetIncomingMessageType.Data, data, totalBits)
            {
                SenderConnection = connection,
                SenderEndPoint = connection.RemoteEndPoint,
                ReceiveTime = now,
                DeliveryMethod = method,
                SequenceChannel = channelNumber
            };
            Deliver(method, channel, seq, msg);
        }

        private static bool IsAlreadyReceived(NetDeliveryMethod method, ReceiveChannel channel, uint seq)
        {
            switch (method)
            {
                case NetDeliveryMethod.ReliableOrdered:
                    return seq < channel.Next || channel.HeldBack.ContainsKey(seq);
                case NetDeliveryMethod.ReliableUnordered:
                    return seq < channel.Next || channel.ReceivedAhead.Contains(seq);
                case NetDeliveryMethod.ReliableSequenced:
                case NetDeliveryMethod.UnreliableSequenced:
                    return seq < channel.Next;
                default:
                    return false;
            }
        }

        private void Deliver(NetDeliveryMethod method, ReceiveChannel channel, uint seq, NetIncomingMessage msg)
        {
            switch (method)
            {
                case NetDeliveryMethod.ReliableOrdered:
                    if (seq != channel.Next)
                    {
                        channel.HeldBack[seq] = msg;
                        return;
                    }
                    EnqueueData(msg);
                    channel.Next++;
                    while (channel.HeldBack.Remove(channel.Next, out NetIncomingMessage held))
                    {
                        EnqueueData(held);
                        channel.Next++;
                    }
                    return;

                case NetDeliveryMethod.ReliableUnordered:
                    if (seq == channel.Next)
                    {
                        channel.Next++;
                        while (channel.ReceivedAhead.Remove(channel.Next)) channel.Next++;
                    }
                    else
                    {
                        channel.ReceivedAhead.Add(seq);
                    }
                    EnqueueData(msg);
                    return;

                case NetDeliveryMethod.ReliableSequenced:
                case NetDeliveryMethod.UnreliableSequenced:
                    // Anything older than what was delivered is dropped; fragments of older messages go with it.
                    channel.Next = seq + 1;
                    foreach (uint old in channel.Partial.Keys.Where(k => k < channel.Next).ToList()) channel.Partial.Remove(old);
                    EnqueueData(msg);
                    return;

                default:
                    EnqueueData(msg);
                    return;
            }
        }

        private void EnqueueData(NetIncomingMessage msg)
        {
            Enqueue(msg);
        }

        private void HandleAcks(NetBuffer packet, NetConnection connection)
        {
            int count = packet.ReadUInt16();
            for (int i = 0; i < count; i++)
            {
                int method = packet.ReadByte();
                int channel = packet.ReadByte();
                uint seq = packet.ReadUInt32();
                ushort fragment = packet.ReadUInt16();
                connection.Unacknowledged.Remove(new FragmentKey((method << 8) | channel, seq, fragment));
            }
        }

        private void FlushAcks(NetConnection connection)
        {
            List<FragmentKey> acks = connection.AcksToSend;
            for (int start = 0; start < acks.Count; start += MaxAcksPerDatagram)
            {
                int count = Math.Min(MaxAcksPerDatagram, acks.Count - start);
                NetBuffer datagram = NewDatagram(PacketKind.Ack, 2 + count * 8);
                datagram.Write((ushort)count);
                for (int i = start; i < start + count; i++)
                {
                    datagram.Write((byte)(acks[i].ChannelKey >> 8));
                    datagram.Write((byte)(acks[i].ChannelKey & 0xFF));
                    datagram.Write(acks[i].Sequence);
                    datagram.Write(acks[i].Fragment);
                }
                SendDatagram(datagram.Data, datagram.LengthBytes, connection.RemoteEndPoint, connection);
            }
            acks.Clear();
        }

        // ---- helpers -----------------------------------------------------------------------------------------

        private void QueueUnconnected(NetIncomingMessageType type, NetBuffer packet, IPEndPoint sender, double now)
        {
            if (!Configuration.IsMessageTypeEnabled(type)) return;
            int bits = (int)packet.ReadUInt32();
            int bytes = NetUtility.BytesToHoldBits(bits);
            if (bits < 0 || packet.Position + bytes * 8L > packet.LengthBits) return;
            Enqueue(new NetIncomingMessage(type, packet.ReadBytes(bytes), bits)
            {
                SenderEndPoint = sender,
                ReceiveTime = now
            });
        }

        private void SetLocalHail(NetConnection connection, NetOutgoingMessage hail)
        {
            connection.LocalHailBits = hail?.LengthBits ?? -1;
            connection.LocalHailData = hail?.ToArray();
        }

        private void SendHandshake(NetConnection connection, PacketKind kind)
        {
            int hailBytes = connection.LocalHailData?.Length ?? 0;
            if (hailBytes > MaxUnfragmentedBytes) throw new NetException("Hail message too large: " + hailBytes + " bytes");
            NetBuffer datagram = NewDatagram(kind, 13 + hailBytes);
            datagram.Write(UniqueIdentifier);
            datagram.Write(connection.LocalHailBits >= 0);
            datagram.WritePadBits();
            datagram.Write((uint)Math.Max(0, connection.LocalHailBits));
            if (hailBytes > 0) datagram.Write(connection.LocalHailData);
            SendDatagram(datagram.Data, datagram.LengthBytes, connection.RemoteEndPoint, connection);
        }

        private static void ReadHandshake(NetBuffer packet, NetConnection connection, double now)
        {
            connection.RemoteUniqueIdentifier = packet.ReadInt64();
            bool hasHail = packet.ReadBoolean();
            packet.SkipPadBits();
            int bits = (int)packet.ReadUInt32();
            int bytes = NetUtility.BytesToHoldBits(bits);
            if (!hasHail || bits < 0 || packet.Position + bytes * 8L > packet.LengthBits)
            {
                connection.RemoteHailMessage = null;
                return;
            }
            connection.RemoteHailMessage = new NetIncomingMessage(NetIncomingMessageType.Data, packet.ReadBytes(bytes), bits)
            {
                SenderConnection = connection,
                SenderEndPoint = connection.RemoteEndPoint,
                ReceiveTime = now
            };
        }

        private void SendDisconnect(NetConnection connection, string reason)
        {
            NetBuffer datagram = NewDatagram(PacketKind.Disconnect, 8 + (reason?.Length ?? 0) * 3);
            datagram.Write(reason ?? string.Empty);
            SendDatagram(datagram.Data, datagram.LengthBytes, connection.RemoteEndPoint, connection);
        }

        private void SendPing(NetConnection connection, double now)
        {
            NetBuffer datagram = NewDatagram(PacketKind.Ping, 8);
            datagram.Write(now);
            SendDatagram(datagram.Data, datagram.LengthBytes, connection.RemoteEndPoint, connection);
            connection.NextPingAt = now + Configuration.PingInterval;
        }

        private void SetStatus(NetConnection connection, NetConnectionStatus status, string reason)
        {
            if (connection.Status == status) return;
            connection.Status = status;
            if (!Configuration.IsMessageTypeEnabled(NetIncomingMessageType.StatusChanged)) return;
            var info = new NetBuffer(8 + (reason?.Length ?? 0) * 3);
            info.Write((byte)status);
            info.Write(reason ?? string.Empty);
            Enqueue(new NetIncomingMessage(NetIncomingMessageType.StatusChanged, info.Data, info.LengthBits)
            {
                SenderConnection = connection,
                SenderEndPoint = connection.RemoteEndPoint,
                ReceiveTime = NetTime.Now
            });
        }

        private void Enqueue(NetIncomingMessage msg)
        {
            _incoming.Enqueue(msg);
            MessageReceivedEvent.Set();
        }

        private NetBuffer NewDatagram(PacketKind kind, int bodyBytes)
        {
            var datagram = new NetBuffer(HeaderBytes + bodyBytes);
            datagram.Write(_appHash);
            datagram.Write((byte)kind);
            return datagram;
        }

        private void SendDatagram(byte[] data, int length, IPEndPoint recipient, NetConnection connection)
        {
            Socket socket = _socket;
            if (socket == null) return;
            try
            {
                socket.SendTo(data, 0, length, SocketFlags.None, recipient);
            }
            catch (SocketException)
            {
                // Unreachable or refused: the connection times out or the message is resent.
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            Statistics.SentBytes += length;
            Statistics.SentPackets++;
            if (connection != null)
            {
                connection.Statistics.SentBytes += length;
                connection.Statistics.SentPackets++;
            }
        }

        private static IPEndPoint NormaliseEndPoint(IPEndPoint endPoint)
        {
            IPAddress address = endPoint.Address.IsIPv4MappedToIPv6 ? endPoint.Address.MapToIPv4() : endPoint.Address;
            if (address.Equals(IPAddress.Any)) address = IPAddress.Loopback;
            return new IPEndPoint(address, endPoint.Port);
        }

        /// <summary>FNV-1a over the UTF-8 app identifier; peers with different identifiers ignore each other.</summary>
        private static uint HashIdentifier(string identifier)
        {
            uint hash = 2166136261;
            foreach (byte b in Encoding.UTF8.GetBytes(identifier))
            {
                hash = (hash ^ b) * 16777619;
            }
            return hash;
        }
    }
}
