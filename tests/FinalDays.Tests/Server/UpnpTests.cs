using System.Diagnostics;
using System.Linq;
using System.Threading;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.FileAuthentication;
using FinalDays.Common.Services.Logging;
using FinalDays.Server.Services.Bot;
using FinalDays.Server.Services.Logging;
using FinalDays.Server.Services.Server;
using log4net;
using Xunit;

namespace FinalDays.Tests.Server
{
    [Collection(Maps.WorkingFolderCollection.Name)]
    public class UpnpTests
    {
        [Fact]
        public void PublicServerWithoutARouterSaysPortForwardingIsUnavailableAndKeepsServing()
        {
            if (Logger.Instance == null)
            {
                Logger.InitialiseConsoleOnly();
            }
            FileAuthenticator.LoadSignatures(typeof(GameServer).Assembly);
            var root = ((log4net.Repository.Hierarchy.Hierarchy)LogManager.GetRepository()).Root;
            var appender = new EventAppender();
            bool wasLogged = false;
            appender.OnLogAppended += (sender, e) => wasLogged |= e.LoggingEvent.RenderedMessage == "UPnP: no router found, port forwarding is unavailable";
            root.AddAppender(appender);

            var server = new GameServer(new ServerStartOptions
            {
                Port = 0,
                MaxPlayers = 4,
                Visibility = ServerVisibilityType.Public,
                StartMission = MissionDetails.LastStandCompoundMissionDetail
            });
            bool isPlayerSpawned = false;
            server.DrawHook = () => isPlayerSpawned = server.JoinedPlayers.Any(p => p.IsEnabled);
            try
            {
                server.Start();
                var dummy = new DummyClient(server.Port);
                new Thread(dummy.Run) { IsBackground = true }.Start();

                var clock = Stopwatch.StartNew();
                while (!(wasLogged && isPlayerSpawned) && clock.ElapsedMilliseconds < 15000)
                {
                    Thread.Sleep(10);
                }
                Assert.True(wasLogged, "UPnP unavailability not logged");
                Assert.True(isPlayerSpawned && server.IsRunning, "The server stopped serving");
            }
            finally
            {
                server.Stop();
                root.RemoveAppender(appender);
            }
        }
    }
}
