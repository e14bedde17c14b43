using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using FinalDays.Common.Definitions;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Bot;
using FinalDays.Server.Services.Server;
using Xunit;

namespace FinalDays.Tests.InGame
{
    /// <summary>
    /// Last Stand on a real server with one DummyClient: the test shoots every enemy dead on the server thread
    /// (DrawHook runs after each tick) and reads the stage and the player's score there.
    /// </summary>
    [Collection(Maps.WorkingFolderCollection.Name)]
    public sealed class WaveFlowTests : IDisposable
    {
        private readonly GameServer _server;

        public WaveFlowTests()
        {
            _server = Server.TestServer.Create();
            _server.Start();
        }

        public void Dispose()
        {
            _server.Stop();
        }

        private static void WaitUntil(Func<bool> condition, int milliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < milliseconds, "Timed out");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void KillingEveryEnemy_CompletesTheWaveWithItsBonuses_AndTheNextWaveBegins()
        {
            int killed = 0, kills = 0, stageScore = 0, scoreAfterWave = -1, stageNumber = 0;
            bool isInProgress = false, isPlayerEnabled = false, haveEnemiesReturned = false;
            _server.DrawHook = () =>
            {
                var player = _server.JoinedPlayers.OfType<NetPlayer>().FirstOrDefault();
                var stages = _server.StageManager;
                var enemies = _server.GameObjects.OfType<ServerEnemy>().Where(e => !e.IsRemoved && e.IsEnabled).ToList();
                if (player == null)
                {
                    return;
                }
                if (stages.StageNumber == 1 && stages.IsStageInProgress && player.IsEnabled)
                {
                    foreach (var enemy in enemies)
                    {
                        enemy.Damage(new DamageDetail(DamageType.Bullet, 100000) { DamagedBy = player, DistanceFromCentre = 1f });
                        killed += enemy.WasKilled ? 1 : 0;
                    }
                    stageScore = player.StageScore;
                    kills = player.Kills;
                }
                else if (stages.StageNumber == 2 && scoreAfterWave < 0)
                {
                    scoreAfterWave = player.Score;
                }
                haveEnemiesReturned = stages.StageNumber == 2 && enemies.Count > 0;
                stageNumber = stages.StageNumber;
                isInProgress = stages.IsStageInProgress;
                isPlayerEnabled = player.IsEnabled;
            };
            new Thread(new DummyClient(_server.Port).Run) { IsBackground = true }.Start();

            WaitUntil(() => scoreAfterWave >= 0, 20000);

            Assert.True(killed > 0);
            Assert.Equal(killed, kills);
            Assert.True(stageScore >= killed);
            Assert.Equal(stageScore + Convert.ToInt32(stageScore * 0.2) + Convert.ToInt32(stageScore * 0.3), scoreAfterWave);
            Assert.False(isInProgress);
            Assert.True(isPlayerEnabled);

            WaitUntil(() => isInProgress && haveEnemiesReturned, 15000);
            Assert.Equal(2, stageNumber);
        }
    }
}
