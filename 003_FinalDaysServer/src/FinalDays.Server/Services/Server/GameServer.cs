using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Models.Packets.Server.SplatSubpackets;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Network;
using FinalDays.Server.Models;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps;
using FinalDays.Server.Services.Missions;
using FinalDays.Server.Services.Network;
using FinalDays.Server.Services.Server.EventArgs;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Server
{
    /// <summary>
    /// The authoritative game server: it runs the world at 60 ticks a second on its own thread, takes players over
    /// the network (a self-hosted game joins it over loopback), and sends each of them what they need to see.
    /// </summary>
    public class GameServer
    {
        public const int Framerate = 60;
        private const string AppIdentifier = "FinalDays";
        private const int DefaultBandwidthPerConnectionKbps = 64;
        private const int PingStatsInterval = Framerate;
        private const int MaxTicksBehind = 6;

        private readonly List<NetPlayer> _netPlayers = new List<NetPlayer>();
        private readonly List<BotPlayer> _bots = new List<BotPlayer>();
        private readonly List<ServerPlayer> _joinedPlayers = new List<ServerPlayer>();
        private readonly List<ServerPlayer> _enabledPlayers = new List<ServerPlayer>();
        private readonly Dictionary<string, Benchmark> _benchmarks = new Dictionary<string, Benchmark>();

        private ClientPacketProcessor _clientPacketProcessor;
        private ExplosionCalculator _explosionCalculator;
        private UpnpService _upnpService;
        private Thread _thread;
        private volatile bool _isRunning;
        private volatile ChangeOptions _newOptions;
        private int? _newBots;
        private int _coveredHumansCount;

        internal event EventHandler<SoundOccurredEventArgs> SoundOccurred;
        internal event EventHandler<SplatOccurredEventArgs> SplatOccurred;
        internal event EventHandler<ServerPlayer> PlayerVitalsChanged;
        internal event EventHandler<ChatMessageBroadcastEventArgs> ChatMessageBroadcast;

        public ServerStartOptions StartOptions { get; }
        public World PhysicsWorld { get; }
        internal GameObjectManager GameObjects { get; }
        internal TickManager TickManager { get; }
        internal ServerPacketSender PacketSender { get; }
        internal SharedNetworkUpdateManager SharedNetworkUpdateManager { get; }
        internal MapManager MapManager { get; }
        internal StageManager StageManager { get; }
        internal INetCompression PacketCompressor { get; private set; }
        internal NetServer NetServer { get; private set; }

        internal List<NetPlayer> NetPlayers => _netPlayers;
        internal IEnumerable<NetPlayer> JoinedNetPlayers => _netPlayers.Where(p => p.HasJoined);
        internal IEnumerable<ServerPlayer> Players => _netPlayers.Cast<ServerPlayer>().Concat(_bots);
        internal List<ServerPlayer> JoinedPlayers => _joinedPlayers;
        internal List<ServerPlayer> EnabledPlayers => _enabledPlayers;

        public bool HasConnections => _netPlayers.Count > 0;
        public int ConnectionsCount => _netPlayers.Count;
        public int Port => NetServer?.Port ?? StartOptions.Port;
        public bool IsRunning => _isRunning;
        public bool IsPaused { get; private set; }
        public int UpdateCounter { get; private set; }
        public int BandwidthPerConnectionKbps { get; set; } = DefaultBandwidthPerConnectionKbps;

        /// <summary>
        /// A new mission, difficulty or start level, applied on the next tick.
        /// </summary>
        public ChangeOptions NewOptions
        {
            set { _newOptions = value; }
        }

        /// <summary>
        /// The number of bots, applied on the next tick.
        /// </summary>
        public int Bots
        {
            get { return _bots.Count; }
            set { _newBots = value; }
        }

        /// <summary>
        /// Called after every tick, on the thread that ticks (the world viewer draws with it).
        /// </summary>
        public Action DrawHook { get; set; }

        public GameServer(ServerStartOptions startOptions)
        {
            StartOptions = startOptions;

            PhysicsWorld = new World(Vector2.Zero);
            GameObjects = new GameObjectManager();
            TickManager = new TickManager();
            PacketSender = new ServerPacketSender(this);
            SharedNetworkUpdateManager = new SharedNetworkUpdateManager(this);
            MapManager = new MapManager(this);
            StageManager = new StageManager(this);
            ServerBenchmarks.Initialise(_benchmarks);
        }

        #region Running

        /// <summary>
        /// Opens the network port and starts the server thread, unless the caller ticks the server on its own thread.
        /// </summary>
        public void Start(bool isTickedByCaller = false)
        {
            var config = new NetPeerConfiguration(AppIdentifier)
            {
                Port = StartOptions.Port,
                MaximumConnections = StartOptions.MaxPlayers,
                LocalAddress = StartOptions.IsSelfHosted && StartOptions.Visibility == ServerVisibilityType.Private ? IPAddress.Loopback : IPAddress.Any
            };
            config.EnableMessageType(NetIncomingMessageType.ConnectionApproval);
            config.SetMessageTypeEnabled(NetIncomingMessageType.DiscoveryRequest, StartOptions.Visibility != ServerVisibilityType.Private && !StartOptions.IsHidden);

            NetServer = new NetServer(config);
            NetServer.Start();
            PacketCompressor = new NetDeflateCompression(NetServer);
            Logger.Instance.Info($"Server started on port {NetServer.Port} (max {StartOptions.MaxPlayers} players)");

            _clientPacketProcessor = new ClientPacketProcessor(this);
            _explosionCalculator = new ExplosionCalculator(this);
            StageManager.Initialise(StartOptions);
            _newBots = StartOptions.Bots;

            if (!StartOptions.IsUpnpDisabled && StartOptions.Visibility == ServerVisibilityType.Public)
            {
                _upnpService = new UpnpService();
                _upnpService.DiscoveryComplete += OnUpnpDiscoveryComplete;
                _upnpService.InitiateDiscovery();
            }

            if (StartOptions.Visibility == ServerVisibilityType.Public && !StartOptions.IsHidden)
            {
                ServerDirectory.Register(NetServer.Port);
            }
            if (StartOptions.Visibility != ServerVisibilityType.Private)
            {
                SteamServerHelper.Initialise(NetServer.Port, StartOptions.MaxPlayers);
            }

            _isRunning = true;
            if (!isTickedByCaller)
            {
                _thread = new Thread(Run) { Name = "GameServer", IsBackground = true };
                _thread.Start();
            }
        }

        /// <summary>
        /// Stops the server thread, tells the players why and closes the port.
        /// </summary>
        public void Stop(string reason = "Server shutting down")
        {
            if (!_isRunning)
            {
                return;
            }

            _isRunning = false;
            if (_thread != Thread.CurrentThread)
            {
                _thread?.Join();
            }

            _upnpService?.DeleteForwardingRule(NetServer.Port);
            SteamServerHelper.Shutdown();
            NetServer.Shutdown(reason);
            Logger.Instance.Info("Server stopped: " + reason);
        }

        private void Run()
        {
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            long ticks = 0;
            double secondsPerTick = 1.0 / Framerate;

            while (_isRunning)
            {
                if (!TryTick())
                {
                    return;
                }

                ticks++;
                double secondsToWait = ticks * secondsPerTick - stopwatch.Elapsed.TotalSeconds;
                if (secondsToWait > 0)
                {
                    TimerHelper.BalancedSleep(secondsToWait * 1000);
                }
                else if (secondsToWait < -MaxTicksBehind * secondsPerTick)
                {
                    // Too far behind: don't try to catch up
                    ticks = (long)(stopwatch.Elapsed.TotalSeconds / secondsPerTick);
                }
            }
        }

        /// <summary>
        /// Runs one tick; a tick that fails stops the server.
        /// </summary>
        internal bool TryTick()
        {
            try
            {
                Tick();
                return true;
            }
            catch (Exception e)
            {
                Logger.Instance.Error("Server tick failed!\r\n" + Logger.FormatExceptionForLog(e));
                _isRunning = false;
                NetServer.Shutdown("Server error");
                return false;
            }
        }

        /// <summary>
        /// One step of the game: network in, players and stage, objects and physics, network out.
        /// </summary>
        internal void Tick()
        {
            ServerBenchmarks.NetRead.Start();
            SteamServerHelper.RunCallbacks();
            ReadMessages();
            ServerBenchmarks.NetRead.Pause();

            ServerBenchmarks.Update.Start();
            ApplyNewOptions();
            UpdatePlayers();

            if (MapManager.IsLoading || MapManager.Map != null)
            {
                MapManager.Update();
            }
            StageManager.Update();

            GameObjects.Update();
            ServerBenchmarks.Bots.Start();
            foreach (var bot in _bots)
            {
                bot.TrySpawn();
            }
            ServerBenchmarks.Bots.Pause();

            ServerBenchmarks.Physics.Start();
            PhysicsWorld.Step(1f / Framerate);
            ServerBenchmarks.Physics.Pause();

            TickManager.Increment();
            UpdateCounter++;

            ServerBenchmarks.NetSend.Start();
            bool isOddFrame = UpdateCounter % 2 == 1;
            foreach (var netPlayer in _netPlayers)
            {
                if (netPlayer.NetworkUpdateManager.DoesSendOnOddFrame == isOddFrame)
                {
                    netPlayer.NetworkUpdateManager.SendUpdates();
                }
                if (UpdateCounter % PingStatsInterval == 0 && netPlayer.Connection.AverageRoundtripTime > 0)
                {
                    netPlayer.UpdatePingAndWriteStats(netPlayer.Connection.AverageRoundtripTime * 1000);
                }
            }
            ServerBenchmarks.NetSend.Pause();

            GameObjects.DisposeRemoved();
            foreach (var benchmark in _benchmarks.Values)
            {
                benchmark.Finish();
            }

            DrawHook?.Invoke();
        }

        private void ApplyNewOptions()
        {
            var newOptions = _newOptions;
            if (newOptions != null)
            {
                _newOptions = null;
                StartOptions.StartMission = newOptions.Mission;
                StartOptions.Difficulty = newOptions.Difficulty;
                StartOptions.StartLevel = newOptions.StartLevel;
                StageManager.SetMission(newOptions.Mission, newOptions.StartLevel, newOptions.Difficulty);
            }

            if (_newBots.HasValue)
            {
                SetBotCount(_newBots.Value);
                _newBots = null;
            }
        }

        private void SetBotCount(int count)
        {
            // -1 (matchmaking): fill the game up to four players
            int botCount = count < 0 ? Math.Max(0, 4 - _netPlayers.Count) : count;
            botCount = MathHelper.Clamp(botCount, 0, ServerConstants.MaxBots);

            while (_bots.Count > botCount)
            {
                var bot = _bots[_bots.Count - 1];
                _bots.RemoveAt(_bots.Count - 1);
                bot.Remove();
            }

            while (_bots.Count < botCount)
            {
                var bot = new BotPlayer(this, "Bot " + (_bots.Count + 1));
                bot.VitalsChanged += OnPlayerVitalsChanged;
                _bots.Add(bot);
                GameObjects.Add(bot);
                if (StartOptions.DoBotsSpawnWithoutOthers)
                {
                    bot.SpawnWithoutOthers();
                }
            }

            AssignBotLeaders();
        }

        /// <summary>
        /// Each bot covers a living human player in turn, or leads when there is nobody to cover.
        /// </summary>
        private void AssignBotLeaders()
        {
            var humans = _netPlayers.Where(p => p.HasJoined && p.IsEnabled).ToList();
            _coveredHumansCount = humans.Count;
            foreach (var player in Players)
            {
                player.Followers.Clear();
            }

            for (int i = 0; i < _bots.Count; i++)
            {
                var bot = _bots[i];
                if (StartOptions.AreBotsAllLeaders || humans.Count == 0)
                {
                    bot.Lead();
                    continue;
                }

                var leader = humans[i % humans.Count];
                bot.Cover(leader);
                leader.Followers.Add(bot);
            }
        }

        private void UpdatePlayers()
        {
            bool haveCoveredHumansChanged = _netPlayers.Count(p => p.HasJoined && p.IsEnabled) != _coveredHumansCount;
            foreach (var player in Players)
            {
                if (player.IsReadyToJoin && !player.HasJoined && !player.IsRemoved)
                {
                    JoinPlayer(player);
                    haveCoveredHumansChanged = true;
                }
            }
            if (haveCoveredHumansChanged)
            {
                AssignBotLeaders();
            }

            _joinedPlayers.RepopulateWith(Players.Where(p => p.HasJoined && !p.IsRemoved));
            _enabledPlayers.RepopulateWith(_joinedPlayers.Where(p => p.IsEnabled));

            foreach (var netPlayer in _netPlayers)
            {
                netPlayer.InputsBuffer.Apply();
                netPlayer.PhysicsUpdatesBuffer.Apply();
                netPlayer.IncrementTick();
            }

            bool isPaused = _netPlayers.Any(p => p.HasJoined)
                && _netPlayers.Where(p => p.HasJoined).All(p => (p.InputState & PlayerInputs.IsRequestingPause) != 0);
            if (isPaused != IsPaused)
            {
                IsPaused = isPaused;
                PacketSender.SendToAllJoined(new PausePacket(isPaused));
            }
        }

        private void JoinPlayer(ServerPlayer player)
        {
            player.JoinedServer();
            Logger.Instance.Info($"{player.DebugHeader} {player.Name} joined the game");

            StageManager.SendGameInfo(player);
            StageManager.NotifyOfStageDetails(true, player);
            if (MapManager.Map != null)
            {
                player.SendPacket(new SpectatorJoinPacket(MapManager.PositionFinder.GetRandomPlayerPosition(), 0f));
            }
        }

        #endregion

        #region Network

        private void ReadMessages()
        {
            NetIncomingMessage msg;
            while ((msg = NetServer.ReadMessage()) != null)
            {
                switch (msg.MessageType)
                {
                    case NetIncomingMessageType.ConnectionApproval:
                        ApproveConnection(msg);
                        break;
                    case NetIncomingMessageType.StatusChanged:
                        var status = (NetConnectionStatus)msg.ReadByte();
                        string reason = msg.ReadString();
                        if (status == NetConnectionStatus.Connected)
                        {
                            OnConnected(msg.SenderConnection);
                        }
                        else if (status == NetConnectionStatus.Disconnected)
                        {
                            OnDisconnected(msg.SenderConnection, reason);
                        }
                        break;
                    case NetIncomingMessageType.Data:
                        if (msg.SenderConnection?.Tag is NetPlayer player && !player.IsRemoved)
                        {
                            _clientPacketProcessor.Process(msg);
                        }
                        break;
                    case NetIncomingMessageType.DiscoveryRequest:
                        SendDiscoveryResponse(msg.SenderEndPoint);
                        break;
                }

                NetServer.Recycle(msg);
            }
        }

        private void ApproveConnection(NetIncomingMessage msg)
        {
            var connection = msg.SenderConnection;
            var hail = new HailMessage(msg);
            if (!hail.IsValid)
            {
                Logger.LogSensitiveValues(LogLevel.Info, BuildNetworkLogMessage(connection, "{0} refused: incompatible version"), connection.RemoteEndPoint);
                connection.Deny("Incompatible game version. Please update your game.");
                return;
            }
            if (_netPlayers.Count >= StartOptions.MaxPlayers)
            {
                connection.Deny("The server is full.");
                return;
            }

            string name = string.IsNullOrWhiteSpace(hail.DesiredPlayerName) ? "Player" : hail.DesiredPlayerName;
            var player = new NetPlayer(this, connection, hail, name)
            {
                ColorIndex = GetFreeColorIndex()
            };
            connection.Tag = player;
            connection.Approve(new ConnectMessage(TickManager.TickId, player) { IsSteamServer = SteamServerHelper.IsInitialised }.CreateMessage(NetServer));
        }

        private int GetFreeColorIndex()
        {
            int index = 0;
            while (Players.Any(p => p.ColorIndex == index))
            {
                index++;
            }
            return index;
        }

        private void OnConnected(NetConnection connection)
        {
            if (!(connection.Tag is NetPlayer player))
            {
                return;
            }

            Logger.LogSensitiveValues(LogLevel.Info, BuildNetworkLogMessage(connection, "{0} connected as " + player.Name.Replace("{", "{{").Replace("}", "}}")), connection.RemoteEndPoint);
            player.ConnectedToServer();
            player.VitalsChanged += OnPlayerVitalsChanged;
            _netPlayers.Add(player);
            GameObjects.Add(player);
        }

        private void OnDisconnected(NetConnection connection, string reason)
        {
            if (!(connection.Tag is NetPlayer player) || !_netPlayers.Remove(player))
            {
                return;
            }

            Logger.LogSensitiveValues(LogLevel.Info, BuildNetworkLogMessage(connection, "{0} disconnected: " + (reason ?? "").Replace("{", "{{").Replace("}", "}}")), connection.RemoteEndPoint);
            player.VitalsChanged -= OnPlayerVitalsChanged;
            player.Remove();
            SendMessageToAllPlayers(player.Name + " has left the game.", ChatMessageType.ServerMessage);
            AssignBotLeaders();
        }

        private void SendDiscoveryResponse(IPEndPoint endPoint)
        {
            var mission = StageManager.MissionDetail;
            var discovery = new DiscoveryMessage(StartOptions.Name, _netPlayers.Count, StartOptions.MaxPlayers, mission,
                StageManager.Difficulty, StageManager.MissionLogic?.GetStageName() ?? "", StageManager.StageNumber,
                _bots.Count, mission is DemoMissionDetail);
            NetServer.SendDiscoveryResponse(discovery.CreateMessage(NetServer), endPoint);
        }

        private void OnUpnpDiscoveryComplete(object sender, System.EventArgs e)
        {
            if (_upnpService.IsAvailable)
            {
                _upnpService.ForwardPort(NetServer.Port, "Final Days server");
            }
            else
            {
                Logger.Instance.Info("UPnP: no router found, port forwarding is unavailable");
            }
        }

        /// <summary>
        /// Prefixes a log message with the connection's id, keeping "{0}" for the (sensitive) remote address.
        /// </summary>
        internal static string BuildNetworkLogMessage(NetConnection conn, string format)
        {
            return $"[{NetUtility.ToHexString(conn.RemoteUniqueIdentifier)}] {format}";
        }

        #endregion

        #region Messages and events

        internal void BroadcastPlayerChatMessage(NetPlayer player, string message)
        {
            Logger.LogSensitiveValues(LogLevel.Info, "Chat: {0}: " + (message ?? "").Replace("{", "{{").Replace("}", "}}"), player.Name);
            ChatMessageBroadcast?.Invoke(this, new ChatMessageBroadcastEventArgs(new ChatMessageSubpacket(player, message), player));
        }

        internal void SendMessageToAllPlayers(string message, ChatMessageType type)
        {
            ChatMessageBroadcast?.Invoke(this, new ChatMessageBroadcastEventArgs(new ChatMessageSubpacket(type, message), null));
        }

        internal void SendMessageToPlayer(string message, ServerPlayer player, ChatMessageType type = ChatMessageType.ServerMessage)
        {
            (player as NetPlayer)?.NetworkUpdateManager.AddChatMessage(new ChatMessageSubpacket(type, message));
        }

        internal void SendPlayerStats(NetPlayer player)
        {
            player.StatsLastSentAt = DateTime.UtcNow;
            player.SendPacket(new PlayerStatsPacket(_joinedPlayers, PacketCompressor));
        }

        internal void SendPlayerStatsToAll()
        {
            PacketSender.SendToAllJoined(new PlayerStatsPacket(_joinedPlayers, PacketCompressor));
        }

        internal void SendShowRankings(RankingsType type, string name)
        {
            PacketSender.SendToAllJoined(new ShowRankingsPacket(type, name));
        }

        private void OnPlayerVitalsChanged(object sender, System.EventArgs e)
        {
            PlayerVitalsChanged?.Invoke(this, (ServerPlayer)sender);
        }

        /// <summary>
        /// A sound that only the AI hears.
        /// </summary>
        internal void NotifyOfSound(SoundEffectType type, GameObject originator)
        {
            NotifyOfSound(type, originator.Body.Position, originator);
        }

        internal void NotifyOfSound(SoundEffectType type, Vector2 position)
        {
            NotifyOfSound(type, position, null);
        }

        internal void NotifyOfSound(SoundEffectType type, Vector2 position, GameObject originator)
        {
            SoundOccurred?.Invoke(this, new SoundOccurredEventArgs(type, position, originator));
        }

        /// <summary>
        /// A sound that the players and the AI hear.
        /// </summary>
        internal void SendSound(SoundEffectType type, GameObject at, GameObject originator)
        {
            SendSound(new SoundSubpacket(type, at), at.Body.Position, originator);
        }

        internal void SendSound(SoundEffectType type, Vector2 position, GameObject originator)
        {
            SendSound(new SoundSubpacket(type, position), position, originator);
        }

        internal void SendSound(SoundSubpacket subpacket, Vector2 position, GameObject originator)
        {
            SoundOccurred?.Invoke(this, new SoundOccurredEventArgs(subpacket, position, originator));
        }

        internal void SendSplat(SplatSubpacket subpacket, ServerPlayer exemptee = null)
        {
            SplatOccurred?.Invoke(this, new SplatOccurredEventArgs(subpacket, exemptee));
        }

        internal void CreateExplosion(ExplosionDetail explosionDetail)
        {
            _explosionCalculator.Explode(explosionDetail);
        }

        #endregion

        #region Spawning

        internal ServerEnemy SpawnEnemy(NpcType type, Vector2 position, bool isCommanded)
        {
            // A commanded (or teleported) enemy heads straight for the nearest player
            Vector2? target = null;
            if (isCommanded && _enabledPlayers.Count > 0)
            {
                target = _enabledPlayers.OrderBy(p => Vector2.DistanceSquared(p.Body.Position, position)).First().Body.Position;
            }

            var enemy = new ServerEnemy(this, type, position, target, StageManager.EnemyDropHandler,
                StageManager.EnemyHealthModifier, StageManager.EnemyDamageModifier);
            GameObjects.Add(enemy);
            return enemy;
        }

        internal ServerEnemy SpawnSpecialEnemy(NpcType type, MapPlaceholderType placeholder, bool spawnImmediately)
        {
            if (!MapManager.PositionFinder.TryGetRandomPosition(placeholder, out var position))
            {
                position = MapManager.PositionFinder.GetRandomEnemyPosition();
            }
            return SpawnEnemy(type, position, spawnImmediately);
        }

        internal void SpawnPowerUp(PowerUpType type, Vector2 position, float radius = 0f, string owner = null, int value = 0)
        {
            if (radius > 0f)
            {
                position += MyRandom.Instance.NextVector(radius);
            }
            GameObjects.Add(new ServerPowerUp(this, position, type, owner: owner, value: value));
        }

        internal void SpawnThrownPowerUp(PowerUpType type, Vector2 start, ServerPlayer owner, Vector2 target, int ammoCount)
        {
            GameObjects.Add(ServerPowerUp.CreateThrown(this, start, type, owner, target, ammoCount));
        }

        /// <summary>
        /// Places boxes on the map's crate placeholders (or anywhere free); each holds a power-up with the given chance.
        /// </summary>
        internal void SpawnBoxes(BoxType type, int count, float randomChance = 1f)
        {
            for (int i = 0; i < count; i++)
            {
                var position = GetObjectPosition(MapPlaceholderType.Crate);
                var dropRates = MyRandom.Instance.NextSingle() < randomChance ? StageManager.CrateDropRates : null;
                GameObjects.Add(new ServerBox(this, position, MyRandom.Instance.NextAngle(), type, dropRates));
            }
        }

        internal void SpawnBarrels(int count)
        {
            for (int i = 0; i < count; i++)
            {
                GameObjects.Add(new ServerBarrel(this, GetObjectPosition(MapPlaceholderType.Barrel), MyRandom.Instance.NextAngle()));
            }
        }

        private Vector2 GetObjectPosition(MapPlaceholderType placeholder)
        {
            return MapManager.PositionFinder.TryGetRandomPosition(placeholder, out var position)
                ? position
                : MapManager.PositionFinder.GetRandomPosition();
        }

        internal float IncrementGlobalEnemyDropChance(float dropChance)
        {
            return StageManager.IncrementGlobalEnemyDropChance(dropChance);
        }

        internal void DecrementGlobalEnemyDropChance()
        {
            StageManager.DecrementGlobalEnemyDropChance();
        }

        /// <summary>
        /// Clears the world for a new map: the old map goes, and every object but the players, who are disabled (as the
        /// client disables them on the new map) until StageManager.StartStage spawns them there.
        /// </summary>
        internal void ResetWorld()
        {
            MapManager.Reset();
            foreach (var gameObject in GameObjects)
            {
                if (!(gameObject is ServerPlayer))
                {
                    gameObject.Remove();
                }
                else
                {
                    gameObject.ForceEnable(false);
                }
            }
        }

        #endregion
    }
}
