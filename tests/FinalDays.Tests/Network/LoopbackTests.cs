using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Perks;
using FinalDays.Common.Models.Weapons;
using FinalDays.Common.Services.Network;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Xunit;

namespace FinalDays.Tests.Network
{
    public sealed class LoopbackTests : IDisposable
    {
        private readonly NetServer _server;
        private readonly NetClient _client;

        public LoopbackTests()
        {
            var serverConfig = new NetPeerConfiguration("FinalDays") { LocalAddress = IPAddress.Loopback, AcceptIncomingConnections = true };
            serverConfig.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
            _server = new NetServer(serverConfig);
            _server.Start();
            _client = new NetClient(new NetPeerConfiguration("FinalDays") { LocalAddress = IPAddress.Loopback });
            _client.Start();
        }

        public void Dispose()
        {
            _client.Shutdown("done");
            _server.Shutdown("done");
        }

        private static NetIncomingMessage WaitFor(NetPeer peer, NetIncomingMessageType type, Func<NetIncomingMessage, bool> accept = null)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 5000)
            {
                NetIncomingMessage msg = peer.ReadMessage();
                if (msg == null)
                {
                    peer.MessageReceivedEvent.WaitOne(20);
                }
                else if (msg.MessageType == type && (accept == null || accept(msg)))
                {
                    return msg;
                }
            }
            throw new TimeoutException("No " + type + " message within 5 s");
        }

        private static bool IsStatus(NetIncomingMessage msg, NetConnectionStatus status)
        {
            bool isStatus = (NetConnectionStatus)msg.ReadByte() == status;
            msg.Position = 0;
            return isStatus;
        }

        private NetConnection Connect(out ConnectMessage approvedWith)
        {
            var hail = new HailMessage("  Alice  ", PerkType.Scout, false, 77);
            _client.Connect(new IPEndPoint(IPAddress.Loopback, _server.Port), hail.CreateMessage(_client));

            NetIncomingMessage approval = WaitFor(_server, NetIncomingMessageType.ConnectionApproval);
            var received = new HailMessage(approval);
            Assert.True(received.IsValid);
            Assert.Equal(("Alice", PerkType.Scout, false, true, 77L),
                (received.DesiredPlayerName, received.PerkType, received.IsDemo, received.IsSteamUser, received.NetworkGroupId));

            var player = new TestPlayer(new World(Vector2.Zero), Vector2.One, 300) { Name = received.DesiredPlayerName, ColorIndex = 5 };
            approvedWith = new ConnectMessage(1234, player) { IsSteamServer = true };
            approval.SenderConnection.Approve(approvedWith.CreateMessage(_server));

            WaitFor(_client, NetIncomingMessageType.StatusChanged, m => IsStatus(m, NetConnectionStatus.Connected));
            WaitFor(_server, NetIncomingMessageType.StatusChanged, m => IsStatus(m, NetConnectionStatus.Connected));
            return _server.Connections.Single();
        }

        private void SendFromClient(IPacket packet)
        {
            // As ClientPacketSender: [byte PacketTypeId][payload]
            NetOutgoingMessage msg = _client.CreateMessage(1 + packet.RequiredCapacity);
            msg.Write(packet.PacketTypeId);
            packet.Write(msg);
            _client.SendMessage(msg, packet.DeliveryMethod, packet.SequenceChannel);
        }

        private int SendFromServer(IPacket packet, NetConnection recipient)
        {
            // As ServerPacketSender: [bit false][7-bit PacketTypeId][payload]
            NetOutgoingMessage msg = _server.CreateMessage(1 + packet.RequiredCapacity);
            msg.Write(false);
            msg.Write(packet.PacketTypeId, 7);
            packet.Write(msg);
            _server.SendMessage(msg, recipient, packet.DeliveryMethod, packet.SequenceChannel);
            return msg.LengthBytes;
        }

        [Fact]
        public void HailIsApproved_AndTheClientReadsTheConnectMessage()
        {
            Connect(out ConnectMessage sent);

            var connect = new ConnectMessage(_client.ServerConnection.RemoteHailMessage);
            Assert.Equal((sent.ServerTickId, sent.PlayerId, "Alice", 5, true),
                (connect.ServerTickId, connect.PlayerId, connect.PlayerName, connect.PlayerColorIndex, connect.IsSteamServer));
        }

        [Fact]
        public void PacketsCrossBothWays_ThroughTheGamesReadersAndCompression()
        {
            NetConnection connection = Connect(out _);
            var player = new TestPlayer(new World(Vector2.Zero), new Vector2(10.5f, 20.25f));
            var inputs = new PlayerInputsPacket();
            var history = new[] { PlayerInputs.MoveUp, PlayerInputs.MoveUp, PlayerInputs.Run, PlayerInputs.None,
                PlayerInputs.None, PlayerInputs.None, PlayerInputs.MoveLeft, PlayerInputs.MoveLeft };
            inputs.Initialise(player, 500, 498, Vector2.Zero, history, null);
            SendFromClient(inputs);
            SendFromClient(new AttackPacket(player, new[] { new CollisionDetail(null, new Vector2(12, 3.5f), 0) }));

            // The input packet is unreliable and the attack reliable: they may arrive in either order.
            PlayerInputsPacket readInputs = null;
            AttackPacket attack = null;
            for (int i = 0; i < 2; i++)
            {
                NetIncomingMessage msg = WaitFor(_server, NetIncomingMessageType.Data);
                if ((ClientPacketType)msg.ReadByte() == ClientPacketType.Input)
                    readInputs = new PlayerInputsPacket(msg);
                else
                    attack = new AttackPacket(msg);
            }
            Assert.Equal(((ushort)500, (ushort)498, true), (readInputs.TickId, readInputs.ServerTickId, readInputs.IsPlayerEnabled));
            Assert.Equal(history, readInputs.InputHistory);
            Assert.Equal(new Vector2(10.5f, 20.25f), readInputs.Position);
            Assert.Equal(WeaponType.Standard, attack.WeaponType);
            Assert.Equal(new Vector2(12, 3.5f), attack.CollisionDetails.Single().CollisionPoint);

            var reader = new ServerPacketReader(_client);
            var lines = Enumerable.Range(0, 20).Select(i => new ChatMessageSubpacket(ChatMessageType.ServerMessage, "Wave " + i + " incoming!")).ToList();
            var chat = new ChatMessagesPacket(lines, new NetDeflateCompression(_server));
            int sentBytes = SendFromServer(chat, connection);
            Assert.True(sentBytes < chat.RequiredCapacity, "the chat packet was not compressed");
            SendFromServer(new PausePacket(true), connection);

            // Different channels: either may come first.
            IPacket[] read = { reader.Read(WaitFor(_client, NetIncomingMessageType.Data)), reader.Read(WaitFor(_client, NetIncomingMessageType.Data)) };
            Assert.Equal(lines.Select(l => l.Message), read.OfType<ChatMessagesPacket>().Single().Messages.Select(l => l.Message));
            Assert.True(read.OfType<PausePacket>().Single().IsPaused);
        }

        [Fact]
        public void ManyReliableOrderedPackets_ArriveOnceAndInOrder()
        {
            Connect(out _);
            for (int i = 0; i < 500; i++)
            {
                SendFromClient(new ClientChatMessagePacket(i.ToString()));
            }

            for (int i = 0; i < 500; i++)
            {
                NetIncomingMessage msg = WaitFor(_server, NetIncomingMessageType.Data);
                Assert.Equal((byte)ClientPacketType.ChatMessage, msg.ReadByte());
                Assert.Equal(i.ToString(), new ClientChatMessagePacket(msg).Message);
            }
            System.Threading.Thread.Sleep(200);
            for (NetIncomingMessage extra = _server.ReadMessage(); extra != null; extra = _server.ReadMessage())
            {
                Assert.NotEqual(NetIncomingMessageType.Data, extra.MessageType);
            }
        }

        [Fact]
        public void Discovery_IsAnsweredWithTheServersDetails()
        {
            _client.DiscoverKnownPeer(new IPEndPoint(IPAddress.Loopback, _server.Port));
            NetIncomingMessage request = WaitFor(_server, NetIncomingMessageType.DiscoveryRequest);
            MissionDetail mission = MissionDetails.LastStandHouseMissionDetail;
            var details = new DiscoveryMessage("  The Longest Server Name  ", 2, 4, mission, DifficultyType.Elite, "Night 3", 5, 1, true);
            _server.SendDiscoveryResponse(details.CreateMessage(_server), request.SenderEndPoint);

            var found = new DiscoveryMessage(WaitFor(_client, NetIncomingMessageType.DiscoveryResponse));
            Assert.True(found.IsValid);
            Assert.Equal(("The Longest Server N", 2, 4, true), (found.Name, found.ConnectedPlayers, found.MaxPlayers, found.IsDemo));
            Assert.Equal((mission.LongName, mission.Id, (GameModeType?)mission.ModeType), (found.MissionName, found.MissionId, found.Mode));
            Assert.Equal(((DifficultyType?)DifficultyType.Elite, "Night 3", (int?)5, 1), (found.Difficulty, found.StageName, found.Level, found.Bots));
            Assert.Equal(BuildHelper.GetVersion(), found.Version);
        }

        [Fact]
        public void Disconnect_ReachesTheClientWithItsReason()
        {
            NetConnection connection = Connect(out _);
            connection.Disconnect("Kicked by admin");

            NetIncomingMessage msg = WaitFor(_client, NetIncomingMessageType.StatusChanged, m => IsStatus(m, NetConnectionStatus.Disconnected));
            msg.ReadByte();
            Assert.Equal("Kicked by admin", msg.ReadString());
        }
    }
}
