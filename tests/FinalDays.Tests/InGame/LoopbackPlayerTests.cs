using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading;
using FarseerPhysics.Dynamics;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Packets.Common;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Perks;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Network;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Xunit;

namespace FinalDays.Tests.InGame
{
    /// <summary>
    /// A player's frames as GameWorld runs them, without the window: read the server's packets (map acknowledged,
    /// respawn requested when offered, server ticks tracked by the client's ServerTickManager), then send this frame's
    /// inputs stamped with the client and server ticks.
    /// </summary>
    [Collection(Maps.WorkingFolderCollection.Name)]
    public sealed class LoopbackPlayerTests : IDisposable
    {
        private readonly GameServer _server;
        private readonly NetClient _client = new NetClient(new NetPeerConfiguration("FinalDays") { LocalAddress = IPAddress.Loopback });
        private readonly ServerPacketReader _reader;
        private readonly TickManager _ticks = new TickManager();
        private readonly PlayerInputsPacket _inputsPacket = new PlayerInputsPacket();
        private readonly TestPlayer _localPlayer = new TestPlayer(new World(Vector2.Zero), Vector2.Zero);
        private ServerTickManager _serverTicks;
        private bool? _isPaused;

        public LoopbackPlayerTests()
        {
            _server = Server.TestServer.Create();
            _server.Start();
            _reader = new ServerPacketReader(_client);
            _client.Start();
            _client.Connect("127.0.0.1", _server.Port, new HailMessage("Looper", PerkType.Normal, false, 1).CreateMessage(_client));
            _localPlayer.ForceEnable(false);
        }

        public void Dispose()
        {
            _client.Shutdown("done");
            _server.Stop();
        }

        private void Send(IPacket packet)
        {
            var msg = _client.CreateMessage(1 + packet.RequiredCapacity);
            msg.Write(packet.PacketTypeId);
            packet.Write(msg);
            _client.SendMessage(msg, packet.DeliveryMethod, packet.SequenceChannel);
        }

        private void Frame(PlayerInputs inputs)
        {
            NetIncomingMessage msg;
            while ((msg = _client.ReadMessage()) != null)
            {
                if (msg.MessageType == NetIncomingMessageType.StatusChanged && (NetConnectionStatus)msg.ReadByte() == NetConnectionStatus.Connected)
                {
                    _serverTicks = new ServerTickManager(new ConnectMessage(_client.ServerConnection.RemoteHailMessage).ServerTickId);
                }
                else if (msg.MessageType == NetIncomingMessageType.Data)
                {
                    switch (_reader.Read(msg))
                    {
                        case MapPacket map:
                            Send(new MapAckPacket(map.MapId));
                            break;
                        case CanRespawnPacket _:
                            Send(new RequestRespawnPacket());
                            break;
                        case PhysicsUpdatesPacket updates:
                            _serverTicks.Receive(updates.ServerTickId, updates.ClientTickId);
                            break;
                        case PausePacket pause:
                            _isPaused = pause.IsPaused;
                            break;
                    }
                }
            }
            if (_serverTicks != null)
            {
                _inputsPacket.Initialise(_localPlayer, _ticks.TickId, _serverTicks.TickId, Vector2.Zero,
                    Enumerable.Repeat(inputs, PlayerInputsPacket.InputHistorySize).ToArray(), null);
                Send(_inputsPacket);
                _serverTicks.Increment();
            }
            _ticks.Increment();
            Thread.Sleep(15);
        }

        private void FramesUntil(Func<bool> condition, PlayerInputs inputs = PlayerInputs.None)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < 15000, "Timed out");
                Frame(inputs);
            }
        }

        [Fact]
        public void JoinedPlayerSpawns_AndTheServerMovesItByItsInputs()
        {
            Vector2? position = null;
            PlayerInputs serverInputs = PlayerInputs.None;
            _server.DrawHook = () =>
            {
                var player = _server.JoinedPlayers.OfType<NetPlayer>().FirstOrDefault(p => p.IsEnabled);
                position = player?.Body.Position;
                serverInputs = player?.InputState ?? PlayerInputs.None;
            };

            FramesUntil(() => position.HasValue);
            Vector2 spawnedAt = position.Value;
            FramesUntil(() => (serverInputs & PlayerInputs.MoveDown) != 0, PlayerInputs.MoveDown);
            for (int i = 0; i < 30; i++)
            {
                Frame(PlayerInputs.MoveDown);
            }

            Assert.True(Vector2.Distance(spawnedAt, position.Value) > 0.3f, $"Moved from {spawnedAt} to {position}");
            Assert.True(_serverTicks.ReceivedTicks > 0);
        }

        [Fact]
        public void PlayerRequestingPause_PausesTheServer_UntilItStopsAsking()
        {
            int joined = 0;
            bool isServerPaused = false;
            _server.DrawHook = () =>
            {
                joined = _server.JoinedPlayers.Count;
                isServerPaused = _server.IsPaused;
            };

            FramesUntil(() => joined == 1);
            Assert.Null(_isPaused);
            FramesUntil(() => _isPaused == true, PlayerInputs.IsRequestingPause);
            Assert.True(isServerPaused);

            FramesUntil(() => _isPaused == false);
            Assert.False(isServerPaused);
        }
    }
}
