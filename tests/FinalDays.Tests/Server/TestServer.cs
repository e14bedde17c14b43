using System;
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.FileAuthentication;
using FinalDays.Common.Services.Logging;
using FinalDays.Server.Services.Server;

namespace FinalDays.Tests.Server
{
    /// <summary>
    /// A game server as the game hosts one for a private game: on a free loopback port, with the logger and the
    /// official maps' signatures loaded as the programs load them.
    /// </summary>
    internal static class TestServer
    {
        public static GameServer Create(MissionDetail mission = null, Action<ServerStartOptions> configure = null)
        {
            if (Logger.Instance == null)
            {
                Logger.InitialiseConsoleOnly();
            }
            FileAuthenticator.LoadSignatures(typeof(GameServer).Assembly);

            var options = new ServerStartOptions
            {
                Port = 0,
                MaxPlayers = 4,
                IsSelfHosted = true,
                Visibility = ServerVisibilityType.Private,
                StartMission = mission ?? MissionDetails.LastStandCompoundMissionDetail
            };
            configure?.Invoke(options);
            return new GameServer(options);
        }
    }
}
