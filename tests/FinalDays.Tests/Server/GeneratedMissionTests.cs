using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Missions;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Bot;
using FinalDays.Server.Services.Server;
using Xunit;

namespace FinalDays.Tests.Server
{
    /// <summary>
    /// The generated-map missions on a real server with one DummyClient; the test acts on the server thread
    /// (DrawHook runs after each tick).
    /// </summary>
    [Collection(Maps.WorkingFolderCollection.Name)]
    public sealed class GeneratedMissionTests : IDisposable
    {
        private GameServer _server;

        public void Dispose()
        {
            _server?.Stop();
        }

        private void Run(MissionDetail mission, Action<NetPlayer> onStageOne)
        {
            int mapId = 0;
            bool isNextStageInProgress = false;
            _server = TestServer.Create(mission);
            _server.DrawHook = () =>
            {
                var player = _server.JoinedPlayers.OfType<NetPlayer>().FirstOrDefault();
                var stages = _server.StageManager;
                if (player != null && player.IsEnabled && stages.StageNumber == 1 && stages.IsStageInProgress)
                {
                    mapId = _server.MapManager.MapId;
                    onStageOne(player);
                }
                isNextStageInProgress = stages.StageNumber == 2 && stages.IsStageInProgress && _server.MapManager.MapId > mapId;
            };
            _server.Start();
            new Thread(new DummyClient(_server.Port).Run) { IsBackground = true }.Start();

            var clock = Stopwatch.StartNew();
            while (!isNextStageInProgress)
            {
                Assert.True(clock.ElapsedMilliseconds < 30000, "The next floor did not begin");
                Thread.Sleep(10);
            }
        }

        [Fact]
        public void Escape_APlayerOnTheExitMovesEveryoneToTheNextFloor()
        {
            Run(MissionDetails.EscapeCampaignMissionDetail, player =>
            {
                player.Body.Position = _server.MapManager.Map.Sensors[0].Body.Position;
            });
        }

        [Fact]
        public void Eradication_TheFloorEndsWhenEveryEnemyIsDead()
        {
            Run(MissionDetails.Missions.OfType<EradicationMissionDetail>().First(), player =>
            {
                foreach (var enemy in _server.GameObjects.OfType<ServerEnemy>().Where(e => e.IsEnabled).ToList())
                {
                    enemy.Damage(new DamageDetail(DamageType.Bullet, 100000) { DamagedBy = player });
                }
            });
        }
    }
}
