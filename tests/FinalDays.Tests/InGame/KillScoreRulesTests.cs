using System.Threading;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.Logging;
using FinalDays.Server;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using Xunit;

namespace FinalDays.Tests.InGame
{
    /// <summary>
    /// ServerPlayer's score rules on a player of a server that is built but not started (nothing else runs on it).
    /// </summary>
    [Collection(Maps.WorkingFolderCollection.Name)]
    public class KillScoreRulesTests
    {
        private readonly BotPlayer _player;
        private readonly TestPlayer _victim;

        public KillScoreRulesTests()
        {
            if (Logger.Instance == null)
            {
                Logger.InitialiseConsoleOnly();
            }
            var server = new GameServer(new ServerStartOptions { Port = 0, StartMission = MissionDetails.LastStandCompoundMissionDetail });
            _player = new BotPlayer(server, "Shooter");
            _player.ForceEnable(true);
            _player.Body.Position = new Vector2(5, 5);
            _victim = new TestPlayer(server.PhysicsWorld, new Vector2(10, 5), 99);
        }

        private int Kill(DamageType type, float distanceFromCentre = 1f, float soloBonus = 0f)
        {
            _player.SoloBonus = soloBonus;
            int before = _player.Score;
            _player.AddKillPoints(100, new DamageDetail(type, 50) { DistanceFromCentre = distanceFromCentre }, _victim);
            return _player.Score - before;
        }

        [Fact]
        public void KillPoints_AddTheShotTypeAndSoloBonusesToTheEnemysPoints()
        {
            Assert.Equal(125, Kill(DamageType.Bullet, 0.05f));
            Assert.Equal(110, Kill(DamageType.Bullet, 0.2f));
            Assert.Equal(100, Kill(DamageType.Bullet));
            Assert.Equal(110, Kill(DamageType.Explosion));
            Assert.Equal(110, Kill(DamageType.Incendiary));
            Assert.Equal(100, Kill(DamageType.Shove));
            Assert.Equal(135, Kill(DamageType.Bullet, 0.05f, 0.1f));

            _victim.Body.Position = new Vector2(20, 5);
            Assert.Equal(140, Kill(DamageType.Bullet, 0.05f));
            Assert.Equal(110, Kill(DamageType.Explosion));

            Assert.Equal(_player.Score, _player.StageScore);
        }

        [Fact]
        public void KillPoints_CountForHalfASecondAfterDeath_AndNeverWhileTheAiIsFrozen()
        {
            _player.DisablePlayer();
            Assert.Equal(100, Kill(DamageType.Shove));
            Thread.Sleep(600);
            Assert.Equal(0, Kill(DamageType.Shove));

            bool wasFrozen = ServerOptions.IsAiFrozen;
            try
            {
                _player.ForceEnable(true);
                ServerOptions.IsAiFrozen = true;
                Assert.Equal(0, Kill(DamageType.Shove));
                _player.IncrementScore(500);
                Assert.Equal(100, _player.Score);
            }
            finally
            {
                ServerOptions.IsAiFrozen = wasFrozen;
            }
        }
    }
}
