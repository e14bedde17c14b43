using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Perks;
using FinalDays.Common.Services.Network;
using FinalDays.Server;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Bot;
using FinalDays.Server.Services.Server;
using Lidgren.Network;
using Xunit;

namespace FinalDays.Tests.Server
{
    [Collection(Maps.WorkingFolderCollection.Name)]
    public sealed class GameServerTests : IDisposable
    {
        private readonly GameServer _server;

        public GameServerTests()
        {
            _server = TestServer.Create();
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private static NetClient StartClient(IPAddress localAddress)
        {
            var client = new NetClient(new NetPeerConfiguration("FinalDays") { LocalAddress = localAddress });
            client.Start();
            return client;
        }

        private static NetIncomingMessage WaitFor(NetClient client, Func<NetIncomingMessage, bool> accept)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 10000)
            {
                var msg = client.ReadMessage();
                if (msg == null)
                {
                    Thread.Sleep(5);
                }
                else if (accept(msg))
                {
                    return msg;
                }
            }
            throw new TimeoutException("The expected message did not arrive");
        }

        private static T ReadPacket<T>(NetClient client) where T : class, IPacket
        {
            var reader = new ServerPacketReader(client);
            T packet = null;
            WaitFor(client, m => m.MessageType == NetIncomingMessageType.Data && (packet = reader.Read(m) as T) != null);
            return packet;
        }

        private static bool IsStatus(NetIncomingMessage msg, NetConnectionStatus status)
        {
            return msg.MessageType == NetIncomingMessageType.StatusChanged && (NetConnectionStatus)msg.PeekByte() == status;
        }

        private static void WaitUntil(Func<bool> condition)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 15000, "Timed out");
                Thread.Sleep(10);
            }
        }

        private void Send(NetClient client, IPacket packet)
        {
            var msg = client.CreateMessage(1 + packet.RequiredCapacity);
            msg.Write(packet.PacketTypeId);
            packet.Write(msg);
            client.SendMessage(msg, packet.DeliveryMethod, packet.SequenceChannel);
        }

        [Fact]
        public void AcceptsAHailedClientAndSendsItsPlayerAndTheMap()
        {
            var client = StartClient(IPAddress.Loopback);
            client.Connect("127.0.0.1", _server.Port, new HailMessage("Tester", PerkType.Scout, false, 1).CreateMessage(client));

            WaitFor(client, m => IsStatus(m, NetConnectionStatus.Connected));
            var connect = new ConnectMessage(client.ServerConnection.RemoteHailMessage);
            Assert.Equal("Tester", connect.PlayerName);
            Assert.True(connect.PlayerId > 0);

            var map = ReadPacket<MapPacket>(client);
            Assert.Equal((36, 36), (map.Width, map.Height));
            client.Shutdown("done");
        }

        [Fact]
        public void ClientOfAnotherProtocolVersionIsRefused()
        {
            var client = StartClient(IPAddress.Loopback);
            var hail = client.CreateMessage();
            hail.Write((byte)61);
            hail.Write("Old");
            client.Connect("127.0.0.1", _server.Port, hail);

            var msg = WaitFor(client, m => IsStatus(m, NetConnectionStatus.Disconnected));
            msg.ReadByte();
            Assert.Contains("version", msg.ReadString());
        }

        [Fact]
        public void LastStandStageStartsAndEnemiesSpawnForAJoinedPlayer()
        {
            bool isPlayerSpawned = false;
            int enemies = 0;
            _server.DrawHook = () =>
            {
                isPlayerSpawned = _server.JoinedPlayers.Any(p => p.IsEnabled);
                enemies = _server.GameObjects.OfType<ServerEnemy>().Count(e => !e.IsRemoved);
            };

            var dummy = new DummyClient(_server.Port);
            new Thread(dummy.Run) { IsBackground = true }.Start();

            WaitUntil(() => isPlayerSpawned && enemies > 0);
            Assert.True(_server.StageManager.IsStageInProgress);
        }

        [Fact]
        public void CurlyBracesInANameAChatLineOrAGoodbyeLeaveTheServerRunning()
        {
            var leaving = StartClient(IPAddress.Loopback);
            var staying = StartClient(IPAddress.Loopback);
            foreach (var client in new[] { leaving, staying })
            {
                client.Connect("127.0.0.1", _server.Port, new HailMessage("{P}", PerkType.Normal, false, 1).CreateMessage(client));
                WaitFor(client, m => IsStatus(m, NetConnectionStatus.Connected));
            }

            var reader = new ServerPacketReader(staying);
            Send(leaving, new ClientChatMessagePacket("hello {0}"));
            WaitFor(staying, m => m.MessageType == NetIncomingMessageType.Data && reader.Read(m) is ChatMessagesPacket chat && chat.Messages.Any(c => c.Message == "hello {0}"));
            leaving.Shutdown("bye {");
            WaitFor(staying, m => m.MessageType == NetIncomingMessageType.Data && reader.Read(m) is ChatMessagesPacket chat && chat.Messages.Any(c => c.Message.EndsWith("has left the game.")));
        }

        [Fact]
        public void AdminCommandIsObeyedFromLoopbackAndRefusedFromAnotherAddress()
        {
            bool wasDevMode = GlobalOptions.IsDevMode;
            bool wasFrozen = ServerOptions.IsAiFrozen;
            GlobalOptions.IsDevMode = true;
            try
            {
                var admin = StartClient(IPAddress.Loopback);
                var player = StartClient(IPAddress.Parse("127.0.0.2"));
                foreach (var client in new[] { admin, player })
                {
                    client.Connect("127.0.0.1", _server.Port, new HailMessage("P", PerkType.Normal, false, 1).CreateMessage(client));
                    WaitFor(client, m => IsStatus(m, NetConnectionStatus.Connected));
                }

                Send(player, new ClientChatMessagePacket("/toggleai"));
                Send(admin, new ClientChatMessagePacket("hello"));
                ReadPacket<ChatMessagesPacket>(player);
                Assert.Equal(wasFrozen, ServerOptions.IsAiFrozen);

                Send(admin, new ClientChatMessagePacket("/toggleai"));
                WaitUntil(() => ServerOptions.IsAiFrozen != wasFrozen);
            }
            finally
            {
                GlobalOptions.IsDevMode = wasDevMode;
                ServerOptions.IsAiFrozen = wasFrozen;
            }
        }
    }
}
