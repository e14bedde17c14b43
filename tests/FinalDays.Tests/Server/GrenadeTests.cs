using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Server;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Bot;
using FinalDays.Server.Services.Server;
using Xunit;

namespace FinalDays.Tests.Server
{
    [Collection(Maps.WorkingFolderCollection.Name)]
    public sealed class GrenadeTests : IDisposable
    {
        private readonly GameServer _server;

        public GrenadeTests()
        {
            _server = TestServer.Create();
        }

        public void Dispose()
        {
            _server.Stop();
            ServerOptions.IsAiFrozen = false;
        }

        [Fact]
        public void APickedUpPipeBombThrownAtAnEnemyKillsIt()
        {
            ServerPlayer player = null;
            ServerEnemy target = null;
            bool hasPipeBomb = false, isTargetKilled = false;
            _server.DrawHook = () =>
            {
                player ??= _server.JoinedPlayers.OfType<NetPlayer>().FirstOrDefault(p => p.IsEnabled);
                if (player == null || !_server.StageManager.IsStageInProgress)
                {
                    return;
                }
                if (target == null)
                {
                    ServerOptions.IsAiFrozen = true;
                    foreach (var enemy in _server.GameObjects.OfType<ServerEnemy>().ToList())
                    {
                        enemy.Remove();
                    }
                    _server.SpawnPowerUp(PowerUpType.PipeBomb, player.Body.Position);
                    target = _server.SpawnEnemy(NpcType.Zombie, player.Body.Position + MyMath.AngleToVector(player.Body.Rotation, 3f), false);
                }
                else if (!hasPipeBomb && player.PipeBombCount > 0)
                {
                    hasPipeBomb = true;
                    player.ThrowGrenade(new ThrowGrenadePacket(_server.TickManager.TickId, target.Body.Position));
                }
                isTargetKilled = target.WasKilled;
            };
            _server.Start();
            new Thread(new DummyClient(_server.Port).Run) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            while (!isTargetKilled)
            {
                Assert.True(clock.ElapsedMilliseconds < 20000, hasPipeBomb ? "The grenade did not kill the enemy" : "The pipe bomb was not picked up");
                Thread.Sleep(10);
            }
        }
    }
}
