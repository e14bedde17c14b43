using System;
using System.Linq;
using System.Threading;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.FileAuthentication;
using FinalDays.Common.Services.Logging;
using FinalDays.Server.Gui;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server
{
    /// <summary>
    /// The dedicated server: started by Host Game's "Launch Dedicated Server" (or by hand) with
    /// -map "&lt;DisplayId&gt;" -difficulty &lt;n&gt; -players &lt;n&gt; -lan 0|1 -level &lt;n&gt; -bots &lt;n&gt; (-1: fill up to four players) [-dev]; it runs until Ctrl+C.
    /// -dev is developer mode: admin chat commands from this machine, and the world viewer window (closing it stops the server).
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Logger.InitialiseConsoleOnly();

            using (var mutex = new Mutex(true, ServerConstants.AppGuid, out bool isOnlyInstance))
            {
                if (!isOnlyInstance)
                {
                    Logger.Instance.Error("A Final Days server is already running on this machine.");
                    return 1;
                }

                ServerStartOptions options;
                try
                {
                    options = ParseArguments(args);
                }
                catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
                {
                    Logger.Instance.Error("Invalid arguments: " + e.Message);
                    Logger.Instance.Info("Usage: FinalDaysServer -map \"<mission>\" -difficulty <0-3> -players <n> -lan 0|1 -level <n> -bots <n> [-dev]");
                    return 2;
                }

                FileAuthenticator.LoadSignatures(typeof(GameServer).Assembly);

                var server = new GameServer(options);
                var stopped = new ManualResetEventSlim();
                ServerDebugViewGame viewer = GlobalOptions.IsDevMode ? new ServerDebugViewGame(server) : null;
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                    viewer?.Exit();
                };

                server.Start(isTickedByCaller: viewer != null);
                Logger.Instance.Info($"Hosting {options.StartMission.LongName} ({options.Difficulty}). Press Ctrl+C to stop.");
                if (viewer != null)
                {
                    // The viewer draws after each tick and its GL context lives on this thread, so the ticks run here
                    viewer.Components.Add(new ServerTicker(viewer, server));
                    viewer.Run();
                }
                else
                {
                    while (!stopped.Wait(500) && server.IsRunning)
                    {
                    }
                }

                server.Stop();
                return 0;
            }
        }

        internal static ServerStartOptions ParseArguments(string[] args)
        {
            var options = new ServerStartOptions
            {
                Name = "Final Days Server",
                StartMission = MissionDetails.Missions[0]
            };

            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "-map":
                        string id = args[++i];
                        options.StartMission = MissionDetails.Missions.Append(new TrainingMissionDetail()).FirstOrDefault(m => m.DisplayId == id)
                            ?? throw new ArgumentException($"unknown mission '{id}'");
                        break;
                    case "-difficulty":
                        options.Difficulty = (DifficultyType)int.Parse(args[++i]);
                        break;
                    case "-players":
                        options.MaxPlayers = Math.Clamp(int.Parse(args[++i]), 1, ServerConstants.MaxPlayers);
                        break;
                    case "-lan":
                        options.Visibility = args[++i] == "1" ? ServerVisibilityType.Lan : ServerVisibilityType.Public;
                        break;
                    case "-level":
                        options.StartLevel = int.Parse(args[++i]);
                        break;
                    case "-bots":
                        options.Bots = Math.Clamp(int.Parse(args[++i]), -1, ServerConstants.MaxBots);
                        break;
                    case "-dev":
                        GlobalOptions.IsDevMode = true;
                        break;
                    default:
                        throw new ArgumentException($"unknown argument '{args[i]}'");
                }
            }

            return options;
        }

        /// <summary>
        /// Ticks the server on the world viewer's update, and closes the viewer when the server stops.
        /// </summary>
        private class ServerTicker : GameComponent
        {
            private readonly GameServer _server;

            public ServerTicker(Game game, GameServer server) : base(game)
            {
                _server = server;
            }

            public override void Update(GameTime gameTime)
            {
                if (!_server.IsRunning || !_server.TryTick())
                {
                    Game.Exit();
                }
            }
        }
    }
}
