using System;
using System.Diagnostics;
using System.Net;
using System.Threading;
using FinalDays.Client.Models;
using FinalDays.Client.Services.Network;
using FinalDays.Common.Definitions;
using FinalDays.Server.Services.Server;
using FinalDays.Tests.Server;
using Lidgren.Network;
using Xunit;

namespace FinalDays.Tests.Client
{
    [Collection(Maps.WorkingFolderCollection.Name)]
    public class ServerFinderTests
    {
        public ServerFinderTests()
        {
            ClientTestEnvironment.Ensure();
        }

        [Fact]
        public void LanServerFinder_ListsWhoAnswersDiscoveryOnce_AndDisablesAnAnswerThatIsNotTheGames()
        {
            var config = new NetPeerConfiguration("FinalDays") { Port = 30205, LocalAddress = IPAddress.Loopback };
            config.EnableMessageType(NetIncomingMessageType.DiscoveryRequest);
            var server = new NetServer(config);
            server.Start();
            try
            {
                var finder = new LanServerFinder();
                int discovered = 0;
                finder.DiscoveryReceived += (sender, detail) => discovered++;

                for (int query = 0; query < 2; query++)
                {
                    finder.QueryForServers();
                    AnswerOneDiscoveryRequest(server);
                    var clock = Stopwatch.StartNew();
                    do
                    {
                        Thread.Sleep(5);
                        finder.Update();
                    }
                    while (finder.ServerDetails.Count == 0 && clock.ElapsedMilliseconds < 5000);
                    Thread.Sleep(50);
                    finder.Update();
                }

                ServerDetail detail = Assert.Single(finder.ServerDetails);
                Assert.Equal(new IPEndPoint(IPAddress.Loopback, 30205), detail.IpEndPoint);
                Assert.True(detail.IsDisabled);
                Assert.False(detail.HasDiscovered);
                Assert.False(detail.IsReadyForNextDiscovery);
                Assert.Equal(0, discovered);
            }
            finally
            {
                server.Shutdown("done");
            }
        }

        [Fact]
        public void LanServerFinder_ListsAGameServerThatAnswersDiscovery_AndDisablesItWhenItStopsAnswering()
        {
            GameServer server = TestServer.Create(configure: options =>
            {
                options.Port = 30205;
                options.Visibility = ServerVisibilityType.Lan;
                options.Name = "Finder test game";
            });
            server.Start();
            var finder = new LanServerFinder();
            ServerDetail discovered = null;
            finder.DiscoveryReceived += (sender, detail) => discovered = detail;
            try
            {
                finder.QueryForServers();
                UpdateUntil(finder, () => discovered != null, 5000);
            }
            finally
            {
                server.Stop();
            }

            Assert.Same(discovered, Assert.Single(finder.ServerDetails));
            Assert.Equal("Finder test game", discovered.Name);
            Assert.StartsWith("Last Stand", discovered.MissionName);
            Assert.Equal(GameModeType.LastStand, discovered.GameMode);
            Assert.Equal(0, discovered.ConnectedPlayers);
            Assert.Equal(4, discovered.MaxPlayers);
            Assert.True(discovered.IsCompatible);
            Assert.False(discovered.IsDisabled);

            // Ten seconds after its last answer the server has timed out.
            UpdateUntil(finder, () => discovered.IsDisabled, 15000);
            Assert.False(discovered.HasDiscovered);
        }

        private static void UpdateUntil(ServerFinder finder, Func<bool> condition, int timeoutMilliseconds)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < timeoutMilliseconds, "Timed out");
                Thread.Sleep(5);
                finder.Update();
            }
        }

        private static void AnswerOneDiscoveryRequest(NetServer server)
        {
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 5000)
            {
                NetIncomingMessage msg = server.ReadMessage();
                if (msg == null)
                {
                    Thread.Sleep(5);
                }
                else if (msg.MessageType == NetIncomingMessageType.DiscoveryRequest)
                {
                    NetOutgoingMessage response = server.CreateMessage();
                    response.Write("SomeOtherGame");
                    server.SendDiscoveryResponse(response, msg.SenderEndPoint);
                    return;
                }
            }
            throw new TimeoutException("No discovery request arrived");
        }

        [Theory]
        [InlineData("example.org:31000", "example.org", 31000)]
        [InlineData("example.org", "example.org", 30205)]
        [InlineData("example.org:0", null, 0)]
        [InlineData("example.org:70000", null, 0)]
        [InlineData("a:b:c", null, 0)]
        public void ServerDetail_ReadsADirectoryAddress_AndLeavesABadOneUnresolved(string address, string host, int port)
        {
            var detail = new ServerDetail(address);

            Assert.Equal(address, detail.FullAddress);
            Assert.Equal(host, detail.HostAddress);
            Assert.Equal(port, detail.Port);
        }
    }
}
