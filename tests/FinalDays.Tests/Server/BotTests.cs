using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Bot;
using FinalDays.Server.Services.GameObjects;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using Xunit;

namespace FinalDays.Tests.Server
{
    [Collection(Maps.WorkingFolderCollection.Name)]
    public sealed class BotTests : IDisposable
    {
        private GameServer _server;

        public void Dispose()
        {
            _server?.Stop();
        }

        private void StartServer(int bots, bool areBotsAllLeaders = false)
        {
            _server = TestServer.Create(configure: options =>
            {
                options.Bots = bots;
                options.AreBotsAllLeaders = areBotsAllLeaders;
            });
            _server.Start();
        }

        private void ConnectDummy()
        {
            var dummy = new DummyClient(_server.Port);
            new Thread(dummy.Run) { IsBackground = true }.Start();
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

        /// <summary>
        /// The bots' (leader, is leading) once the given number of humans has joined and spawned, read on the server thread.
        /// </summary>
        private List<(ServerPlayer Leader, bool IsLeading)> WaitForBots(int humans)
        {
            List<(ServerPlayer, bool)> bots = null;
            int ticksWithHumans = 0;
            _server.DrawHook = () =>
            {
                bool hasHumans = _server.JoinedPlayers.OfType<NetPlayer>().Count(h => h.IsEnabled) == humans;
                ticksWithHumans = hasHumans ? ticksWithHumans + 1 : 0;
                bots = _server.JoinedPlayers.OfType<BotPlayer>().Select(b => (b.Leader, b.IsLeading)).ToList();
            };
            // The bots take their leaders on the tick after the humans spawn
            WaitUntil(() => ticksWithHumans >= 2 && bots?.Count == 3);
            return bots;
        }

        [Fact]
        public void BotsLeadAloneAndCoverTheJoinedHumansInTurn()
        {
            StartServer(3);
            Assert.All(WaitForBots(0), b => Assert.True(b.IsLeading && b.Leader == null));

            ConnectDummy();
            ConnectDummy();
            var bots = WaitForBots(2);

            Assert.All(bots, b => Assert.False(b.IsLeading));
            Assert.Equal(new[] { 1, 2 }, bots.GroupBy(b => b.Leader).Select(g => g.Count()).OrderBy(c => c));
            Assert.Same(bots[0].Leader, bots[2].Leader);
            Assert.Equal(3, bots.Select(b => b.Leader).Distinct().Sum(l => l.Followers.Count));
        }

        [Fact]
        public void DedicatedServerStartedWithAutomaticBotsFillsTheGameUpToFourPlayers()
        {
            StartServer(FinalDays.Server.Program.ParseArguments(new[] { "-map", "LS-Compound", "-bots", "-1" }).Bots);

            WaitUntil(() => _server.Bots == 4);
        }

        [Fact]
        public void BotsAllLeadWhenAskedToEvenWithAHuman()
        {
            StartServer(3, areBotsAllLeaders: true);
            ConnectDummy();

            Assert.All(WaitForBots(1), b => Assert.True(b.IsLeading && b.Leader == null));
        }

        [Fact]
        public void BotTargetsTheNearestEnemyItCanShootWithinRangeAndReloadsAnEmptyClip()
        {
            // Compound: open ground west of the wall at x = 9; the bot stands at (4.5, 20.5)
            var botPosition = new Vector2(4.5f, 20.5f);
            var spots = new[]
            {
                new Vector2(4.5f, 27.5f),  // visible, 7 away
                new Vector2(10.5f, 20.5f), // nearer, but behind the wall
                new Vector2(4.5f, 11.5f),  // visible, 9 away
                new Vector2(20.5f, 34.5f)  // visible, out of range
            };
            var findAttackTarget = typeof(BotPlayer).GetMethod("FindAttackTarget", BindingFlags.NonPublic | BindingFlags.Instance);
            StartServer(1);
            ConnectDummy();

            var enemies = new List<ServerEnemy>();
            var targets = new List<object>();
            int step = 0, clip = -1, clipSize = 0;
            _server.DrawHook = () =>
            {
                var bot = _server.JoinedPlayers.OfType<BotPlayer>().SingleOrDefault(b => b.IsEnabled);
                if (bot == null || step > 4)
                {
                    return;
                }
                foreach (var other in _server.GameObjects.OfType<ServerEnemy>().Where(e => !enemies.Contains(e)))
                {
                    other.Remove();
                }
                bot.Body.Position = botPosition;
                bot.Body.LinearVelocity = Vector2.Zero;
                for (int i = 1; i < enemies.Count; i++)
                {
                    enemies[i].Body.Position = spots[i];
                }

                if (step == 0)
                {
                    bot.Stop();
                    enemies.AddRange(spots.Select(s => _server.SpawnEnemy(NpcType.Zombie, s, false)));
                    step++;
                }
                else if (step == 1 || step == 2)
                {
                    targets.Add(findAttackTarget.Invoke(bot, null));
                    enemies[0].Remove();
                    step++;
                }
                else if (step == 3)
                {
                    // Only the enemy 9 away is left to shoot: the leading bot turns to it, finds its clip empty and reloads
                    bot.CurrentWeapon.EmptyClip();
                    clipSize = bot.CurrentWeapon.Detail.ClipSize;
                    bot.Lead();
                    step++;
                }
                else
                {
                    clip = bot.CurrentWeapon.ClipAmmo;
                    step += clip > 0 ? 1 : 0;
                }
            };

            WaitUntil(() => step > 4);
            Assert.Same(enemies[0], targets[0]);
            Assert.Same(enemies[2], targets[1]);
            Assert.InRange(clip, clipSize - 1, clipSize); // it may fire again in the tick its reload ends
        }

        [Fact]
        public void ReloadFillsAnEmptyClipAfterItsTimeAndStandsStillWhilePaused()
        {
            var bot = new BotPlayer(new GameServer(new ServerStartOptions()), "Bot 1");
            var reloadManager = new ReloadManager(bot);
            bot.CurrentWeapon.EmptyClip();

            reloadManager.Start();
            for (int i = 0; i < GameServer.Framerate; i++)
            {
                reloadManager.Update();
            }
            reloadManager.Pause();
            for (int i = 0; i < GameServer.Framerate * 5; i++)
            {
                reloadManager.Update();
            }
            Assert.True(reloadManager.IsPaused && !reloadManager.IsReloading && bot.CurrentWeapon.IsClipEmpty);

            // Resumed, it takes the rest of the 1.8 s, not a fresh start
            reloadManager.Start();
            int ticks = 0;
            while (reloadManager.IsReloading)
            {
                reloadManager.Update();
                ticks++;
            }
            Assert.InRange(ticks, 47, 49);
            Assert.Equal(bot.CurrentWeapon.Detail.ClipSize, bot.CurrentWeapon.ClipAmmo);
        }
    }
}
