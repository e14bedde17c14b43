using System;
using System.Collections.Generic;
using FinalDays.Client.Models;
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.Chat;
using FinalDays.Client.Services.Map;
using FinalDays.Client.Services.Network;
using FinalDays.Client.Services.Score;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Services;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Physics;
using FinalDays.Common.Services.ValueMeasurers;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Services.World
{
    /// <summary>
    /// One local player's view of a game session: its connection to the server and the simulated world around it
    /// (objects, map, physics, camera, renderer and the in-game user interface).
    /// </summary>
    class GameWorld : IDisposable
    {
        public const float DeltaTime = 1f / 60f;
        private const int MaxChatMessages = 8;
        private const int MaxChatHistory = 100;

        public event EventHandler<DisconnectEventArgs> Disconnected;
        public event EventHandler<ObjectStateChangedEventArgs> LocalObjectStateChanged;
        public event EventHandler<ObjectEventOccurredEventArgs> LocalObjectEventOccurred;
        public event EventHandler RankingsShown;

        private readonly string _playerName;
        private readonly PlayerInputsPacket _playerInputsPacket = new PlayerInputsPacket();
        private readonly AudioPhysicsCalculator _audioPhysicsCalculator;
        private readonly Queue<KeyValuePair<string, Color>> _flyingTextQueue = new Queue<KeyValuePair<string, Color>>();
        private int _flyingTextDelay;
        private bool _isDisconnected;
        private bool _wasConnected;
        private float _fadeStep;
        private int _fadeHoldFrames;

        public GameScreen GameScreen { get; }
        public GameStartOptions GameStartOptions { get; }
        public GameWorldManager WorldManager { get; }
        public int ControllerIndex => PlayerInputState.ControllerIndex;
        public long NetworkGroupId { get; }
        public bool IsFirstPlayer { get; set; }
        public bool DoesAllowChat { get; set; }

        public bool IsTrainingMode => GameStartOptions.IsTrainingMode;
        public bool IsSinglePlayer => GameObjects.Players.Count <= 1;
        public bool IsPrivateGame => GameStartOptions.IsHosting && GameStartOptions.Visibility == ServerVisibilityType.Private;

        public NetClient Client { get; }
        public ServerPacketProcessor PacketProcessor { get; }
        public ClientPacketSender PacketSender { get; }
        public PhysicsUpdatesBuffer PhysicsUpdatesBuffer { get; }
        public ServerTickManager ServerTickManager { get; private set; }
        public TickManager TickManager { get; }
        public SampleTracker PingTracker { get; }
        public bool HasConnectionInitialised => LocalPlayer != null && Map.MapId != 0;

        public FarseerPhysics.Dynamics.World PhysicsWorld { get; }
        public LocalPlayer LocalPlayer { get; private set; }
        public GameObjectManager GameObjects { get; }
        public MapManager Map { get; }
        public Camera Camera { get; }
        public WorldRenderer Renderer { get; }
        public AimHandler AimHandler { get; }
        public AmmoMenu AmmoMenu { get; }
        public ClientStageManager StageManager { get; }
        public ScoreManager ScoreManager { get; }
        public TrainingDialogue TrainingDialogue { get; }
        public ChatMessageEntry ChatMessageEntry { get; }
        public PlayerInputState PlayerInputState { get; }
        public SoundEffectManager SoundEffectManager => WorldManager.SoundEffectManager;

        public GameObject InteractObject { get; private set; }
        public List<PowerUp> TouchingPowerUps { get; } = new List<PowerUp>();

        public int UpdateCounter { get; private set; }
        public TimeSpan TotalGameTime { get; private set; }
        public DateTime? CloseGameAt { get; set; }

        public bool IsPaused { get; private set; }
        public bool IsRequestingPause { get; set; }
        public bool IsBlockingInput => ChatMessageEntry.IsActive;
        public bool IsHelpVisible { get; set; }

        public float? CanRespawnIn { get; set; }
        public float SoloMultiplierAnim { get; set; }

        public RankingsType RankingDisplayType { get; private set; }
        public string RankingName { get; private set; }
        public bool AreBestScoresVisible { get; private set; }
        public bool AreFinalRankingsVisible => RankingDisplayType == RankingsType.Final;

        public BigMessage BigMessage { get; private set; }
        public BigMessage SecondaryBigMessage { get; private set; }
        public EndMessage EndMessage { get; private set; }
        public List<ChatMessage> ChatMessages { get; } = new List<ChatMessage>();
        public List<ChatMessage> ChatHistory { get; } = new List<ChatMessage>();

        public float ScreenFlashAlpha { get; private set; }
        public Color ScreenFlashColor { get; private set; }
        public float FadeOutAlpha { get; private set; }

        public GameWorld(GameScreen gameScreen, GameStartOptions gameStartOptions, int controllerIndex,
            long? networkGroupId, GameWorldManager worldManager, string playerName)
        {
            GameScreen = gameScreen;
            GameStartOptions = gameStartOptions;
            WorldManager = worldManager;
            _playerName = playerName;

            NetPeerConfiguration config = new NetPeerConfiguration("FinalDays");
            config.EnableMessageType(NetIncomingMessageType.ConnectionLatencyUpdated);
            Client = new NetClient(config);
            Client.Start();
            NetworkGroupId = networkGroupId ?? Client.UniqueIdentifier;

            PhysicsWorld = new FarseerPhysics.Dynamics.World(Vector2.Zero);
            _audioPhysicsCalculator = new AudioPhysicsCalculator(PhysicsWorld);
            TickManager = new TickManager();
            PingTracker = new SampleTracker(60);

            PacketSender = new ClientPacketSender(Client);
            PhysicsUpdatesBuffer = new PhysicsUpdatesBuffer(this);
            PlayerInputState = new PlayerInputState(this, controllerIndex);
            GameObjects = new GameObjectManager(this);
            Map = new MapManager(this);
            Camera = new Camera(this, gameScreen.ScreenManager.GraphicsDevice);
            PacketProcessor = new ServerPacketProcessor(this);
            StageManager = new ClientStageManager(this);
            ScoreManager = new ScoreManager(this);
            ChatMessageEntry = new ChatMessageEntry(this);
            AimHandler = new AimHandler(this);
            AmmoMenu = new AmmoMenu(this);
            if (gameStartOptions.IsTrainingMode)
            {
                TrainingDialogue = new TrainingDialogue(this);
            }
            Renderer = new WorldRenderer(this, gameScreen);

            Connect();
        }

        private void Connect()
        {
            string address = GameStartOptions.ServerAddress;
            int port = GameStartOptions.ServerPort;
            Logger.Instance.Info($"Connecting to {address}:{port}");

            HailMessage hailMessage = new HailMessage(_playerName, GameStartOptions.PerkType, GlobalOptions.IsNonGenuine, NetworkGroupId);
            Client.Connect(address, port, hailMessage.CreateMessage(Client));
        }

        #region Networking

        /// <summary>
        /// Reads the messages that came in from the server since the last tick.
        /// </summary>
        public void PreUpdate(GameTime gameTime)
        {
            NetIncomingMessage msg;
            while ((msg = Client.ReadMessage()) != null)
            {
                switch (msg.MessageType)
                {
                    case NetIncomingMessageType.StatusChanged:
                        NetConnectionStatus status = (NetConnectionStatus)msg.ReadByte();
                        string reason = msg.ReadString();
                        Logger.Instance.Debug($"Connection status: {status} ({reason})");
                        if (status == NetConnectionStatus.Connected)
                        {
                            OnConnected();
                        }
                        else if (status == NetConnectionStatus.Disconnected)
                        {
                            OnDisconnected(reason);
                        }
                        break;
                    case NetIncomingMessageType.Data:
                        if (LocalPlayer != null)
                        {
                            PacketProcessor.Process(msg);
                        }
                        break;
                    case NetIncomingMessageType.ConnectionLatencyUpdated:
                        PingTracker.AddSample(msg.ReadSingle() * 1000f);
                        break;
                    case NetIncomingMessageType.DebugMessage:
                    case NetIncomingMessageType.VerboseDebugMessage:
                        Logger.Instance.Debug(msg.ReadString());
                        break;
                    case NetIncomingMessageType.WarningMessage:
                    case NetIncomingMessageType.ErrorMessage:
                        Logger.Instance.Warn(msg.ReadString());
                        break;
                }
                Client.Recycle(msg);
            }
        }

        private void OnConnected()
        {
            ConnectMessage connectMessage = new ConnectMessage(Client.ServerConnection.RemoteHailMessage);
            Logger.Instance.Info($"Connected as player #{connectMessage.PlayerId} ({connectMessage.PlayerName})");
            _wasConnected = true;

            ServerTickManager = new ServerTickManager(connectMessage.ServerTickId);
            LocalPlayer = new LocalPlayer(connectMessage.PlayerId, this, GameStartOptions.PerkType)
            {
                Name = connectMessage.PlayerName,
                ColorIndex = connectMessage.PlayerColorIndex
            };
            LocalPlayer.StateChanged += (sender, state) =>
                LocalObjectStateChanged?.Invoke(this, new ObjectStateChangedEventArgs(LocalPlayer, state));
            LocalPlayer.EventOccurred += (sender, eventType) =>
                LocalObjectEventOccurred?.Invoke(this, new ObjectEventOccurredEventArgs(LocalPlayer, eventType));
            GameObjects.Add(LocalPlayer);
            Camera.FollowPlayer = LocalPlayer;
            AimHandler.InitialiseCrosshair();

            if (connectMessage.IsSteamServer && !WorldManager.HasDoneSteamAuth)
            {
                PacketSender.Send(new SteamAuthPacket(SteamApiHelper.SteamId, SteamApiHelper.CreateAuthTicket()));
                WorldManager.HasDoneSteamAuth = true;
            }

            if (IsFirstPlayer)
            {
                if (!IsTrainingMode && !IsPrivateGame)
                {
                    SteamApiHelper.SetFriendConnect(GameStartOptions.ServerAddress, GameStartOptions.ServerPort);
                }
                SteamApiHelper.SetFriendStatus(IsTrainingMode ? "Training" : "In game");
                WorldManager.SetServerId(NetUtility.ToHexString(Client.ServerConnection.RemoteUniqueIdentifier));
            }
        }

        private void OnDisconnected(string reason)
        {
            if (_isDisconnected)
            {
                return;
            }
            _isDisconnected = true;
            Logger.Instance.Info("Disconnected: " + reason);

            string message = string.IsNullOrEmpty(reason)
                ? (_wasConnected ? "Lost connection to the server." : "Could not connect to the server.")
                : reason;
            Disconnected?.Invoke(this, new DisconnectEventArgs(message, _wasConnected));
        }

        public void SendChatMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return;
            }
            PacketSender.Send(new ClientChatMessagePacket(message));
        }

        #endregion

        #region Update

        public void Update(GameTime gameTime)
        {
            TotalGameTime = gameTime.TotalGameTime;
            UpdateCounter++;

            PlayerInputState.Update();
            if (PlayerInputState.IsUnassigned)
            {
                PlayerInputState.CheckForAssignment();
            }

            UpdateEffects();

            if (LocalPlayer == null || _isDisconnected)
            {
                return;
            }

            if (CanRespawnIn > 0f && !IsPaused)
            {
                CanRespawnIn = Math.Max(CanRespawnIn.Value - DeltaTime, 0f);
            }

            if (DoesAllowChat)
            {
                ChatMessageEntry.Update(gameTime);
            }
            if (TrainingDialogue != null)
            {
                TrainingDialogue.Update();
                if (AreGameInputsEnabled())
                {
                    TrainingDialogue.HandleInput();
                }
            }
            if (CloseGameAt.HasValue && DateTime.UtcNow >= CloseGameAt.Value)
            {
                CloseGameAt = null;
                Disconnected?.Invoke(this, new DisconnectEventArgs("Training complete!", true));
            }

            PhysicsUpdatesBuffer.Apply();

            if (Map.State == MapLoadState.Ready)
            {
                HandlePlayerInput();
                AimHandler.HandleAiming();
                AmmoMenu.Update();

                GameObjects.Update();
                PhysicsWorld.Step(DeltaTime);
                Map.CreateMissingTileBodies();
            }

            Map.Update();
            Map.RemoveInactiveSplatsAndLights();
            UpdateFlyingText();
            UpdateChatMessages();
            Camera.SelectPlayerToFollow();
            Camera.ZoomTowardsTarget(AimHandler.TargetZoom);
            Camera.Update();
            ScoreManager.Update();

            SendPlayerInputs();

            PlayerInputState.RefreshMotors();
            ServerTickManager.Increment();
            TickManager.Increment();
            PacketProcessor.DidJustProcessHeavyPacket = false;
        }

        private void HandlePlayerInput()
        {
            LocalPlayer.InputState = PlayerInputState.GetPlayerInputState();

            if (!LocalPlayer.IsEnabled)
            {
                InteractObject = null;
                if (AreGameInputsEnabled() && CanRespawnIn.HasValue && CanRespawnIn.Value <= 0 &&
                    PlayerInputState.WasSpawnPressed())
                {
                    PacketSender.Send(new RequestRespawnPacket());
                    CanRespawnIn = null;
                }
                return;
            }

            InteractObject = LocalPlayer.GetInteractObject();

            if (!ArePlayerInputsEnabled())
            {
                return;
            }

            PlayerInputState.GetAttackInput(out bool wasAttackPressed, out bool isAttackHeld);
            if ((wasAttackPressed || isAttackHeld) && CanPlayerAttack())
            {
                LocalPlayer.Attack(wasAttackPressed, isAttackHeld);
            }
            if (PlayerInputState.WasAltAttackPressed())
            {
                LocalPlayer.AltAttack();
            }
            if (PlayerInputState.WasInteractPressed())
            {
                LocalPlayer.Interact(InteractObject);
            }
            if (PlayerInputState.WasGrenadePressed())
            {
                LocalPlayer.ThrowGrenade();
            }
            if (PlayerInputState.WasDropAmmoPressed())
            {
                LocalPlayer.DropAmmo();
            }

            int? selectedWeapon = PlayerInputState.GetSelectedWeaponFromInput();
            if (selectedWeapon.HasValue)
            {
                LocalPlayer.SelectWeapon(selectedWeapon.Value);
            }
            else if (PlayerInputState.WasSelectNextWeaponPressed())
            {
                LocalPlayer.SelectNextWeapon();
            }
            else if (PlayerInputState.WasSelectPreviousWeaponPressed())
            {
                LocalPlayer.SelectPreviousWeapon();
            }
            else if (PlayerInputState.WasSelectLastWeaponPressed())
            {
                LocalPlayer.SelectLastWeapon();
            }
        }

        private void SendPlayerInputs()
        {
            if (LocalPlayer == null)
            {
                return;
            }
            Vector2 cameraPosition = Camera.CentreSimPosition;
            _playerInputsPacket.Initialise(LocalPlayer, TickManager.TickId, ServerTickManager.TickId, cameraPosition,
                LocalPlayer.InputHistory, Camera.RequestedFollowPlayer ?? Camera.FollowPlayer);
            PacketSender.Send(_playerInputsPacket);
        }

        public bool ArePlayerInputsEnabled()
        {
            return AreGameInputsEnabled() && !IsPaused && LocalPlayer != null && LocalPlayer.IsEnabled;
        }

        public bool AreGameInputsEnabled()
        {
            return GameScreen.IsActive && !IsBlockingInput && !PlayerInputState.IsUnassigned;
        }

        public bool CanPlayerAttack()
        {
            return ArePlayerInputsEnabled() && !AmmoMenu.IsOpen;
        }

        public void SetPauseState(bool isPaused)
        {
            IsPaused = isPaused;
            if (!isPaused)
            {
                IsRequestingPause = false;
            }
        }

        public void SpectatorJoin(SpectatorJoinPacket packet)
        {
            Map.HasReceivedJoin = true;
            Camera.ForcePosition(packet.Position);
            CanRespawnIn = packet.SecondsUntilSpawn;
            StartFadeIn(30);
        }

        #endregion

        #region Rankings

        public void ShowRankings(ShowRankingsPacket packet)
        {
            RankingDisplayType = packet.Type;
            RankingName = packet.Name;
            AreBestScoresVisible = false;
            Renderer.ScoreTableRenderer.SetRankingColumns();
            RankingsShown?.Invoke(this, EventArgs.Empty);
        }

        public void HideRankings()
        {
            RankingDisplayType = RankingsType.None;
            AreBestScoresVisible = false;
            Renderer.ScoreTableRenderer.SetRankingColumns();
        }

        public void ShowBestScores()
        {
            AreBestScoresVisible = true;
        }

        #endregion

        #region Messages and chat

        public void AddBigMessage(string message)
        {
            BigMessage = new BigMessage(message);
        }

        public void AddSecondaryBigMessage(string message)
        {
            SecondaryBigMessage = new BigMessage(message, null, true);
        }

        public void AddEndMessage(string message, bool isLoss)
        {
            BigMessage?.ForceFadeOut();
            EndMessage = new EndMessage(message, isLoss);
        }

        public void AddChatMessage(string message, float maxAge, Color color)
        {
            ChatMessage chatMessage = new ChatMessage(message, maxAge, color);
            ChatMessages.Add(chatMessage);
            if (ChatMessages.Count > MaxChatMessages)
            {
                ChatMessages.RemoveAt(0);
            }
            ChatHistory.Add(chatMessage);
            if (ChatHistory.Count > MaxChatHistory)
            {
                ChatHistory.RemoveAt(0);
            }
            Logger.Instance.Info("Chat: " + message);
        }

        public void AddChatMessage(string message, ChatMessageType type)
        {
            switch (type)
            {
                case ChatMessageType.ImportantBadMessage:
                    AddChatMessage(message, ChatMessage.NormalMessageDuration, Color.OrangeRed);
                    break;
                case ChatMessageType.ImportantGoodMessage:
                    AddChatMessage(message, ChatMessage.NormalMessageDuration, Color.LightGreen);
                    break;
                case ChatMessageType.TrivialMessage:
                    AddChatMessage(message, ChatMessage.TrivialMessageDuration, Color.LightGray);
                    break;
                default:
                    AddChatMessage(message, ChatMessage.NormalMessageDuration, Color.Yellow);
                    break;
            }
        }

        public void AddPlayerChatMessage(ClientPlayer player, string message)
        {
            AddChatMessage($"{player.Name}: {message}", ChatMessage.NormalMessageDuration, player.Color);
        }

        private void UpdateChatMessages()
        {
            ChatMessages.RemoveAll(m => !m.IsActive);
        }

        public void EnqueueFlyingTextSplat(string text, Color color)
        {
            _flyingTextQueue.Enqueue(new KeyValuePair<string, Color>(text, color));
        }

        private void UpdateFlyingText()
        {
            if (_flyingTextDelay > 0)
            {
                _flyingTextDelay--;
                return;
            }
            if (_flyingTextQueue.Count == 0 || LocalPlayer == null)
            {
                return;
            }
            KeyValuePair<string, Color> text = _flyingTextQueue.Dequeue();
            Map.TopMostSplats.Add(Map.SplatPool.CreateFlyingTextSplat(Camera.PlayerSimPosition, text.Key, text.Value));
            _flyingTextDelay = 45;
        }

        #endregion

        #region Screen effects

        private void UpdateEffects()
        {
            ScreenFlashAlpha = Math.Max(0f, ScreenFlashAlpha - 0.05f);
            SoloMultiplierAnim = Math.Max(0f, SoloMultiplierAnim - 0.02f);

            if (_fadeHoldFrames > 0)
            {
                _fadeHoldFrames--;
            }
            else
            {
                FadeOutAlpha = MathHelper.Clamp(FadeOutAlpha + _fadeStep, 0f, 1f);
            }

            if (BigMessage != null && !BigMessage.IsActive)
            {
                BigMessage = null;
            }
            if (SecondaryBigMessage != null && !SecondaryBigMessage.IsActive)
            {
                SecondaryBigMessage = null;
            }
        }

        public void StartFadeIn(int frames)
        {
            _fadeHoldFrames = 0;
            _fadeStep = -1f / Math.Max(1, frames);
        }

        public void StartFadeOut(int frames)
        {
            _fadeHoldFrames = 0;
            _fadeStep = 1f / Math.Max(1, frames);
        }

        /// <summary>
        /// Holds the fade at the given alpha for the given number of frames.
        /// </summary>
        public void SetFade(float alpha, int holdFrames)
        {
            FadeOutAlpha = alpha;
            _fadeHoldFrames = holdFrames;
            _fadeStep = 0;
        }

        private void StartScreenFlash(Color color, float alpha)
        {
            ScreenFlashColor = color;
            ScreenFlashAlpha = alpha;
        }

        public void StartHurtEffect()
        {
            StartScreenFlash(Color.Red, 0.5f);
        }

        public void StartHealEffect()
        {
            StartScreenFlash(Color.LightGreen, 0.35f);
        }

        public void StartArmourEffect()
        {
            StartScreenFlash(Color.LightBlue, 0.35f);
        }

        public void StartSpawnEffect()
        {
            StartScreenFlash(Color.White, 0.5f);
        }

        public void StartPowerUpEffect(PowerUpType powerUpType)
        {
            if (LocalPlayer != null)
            {
                Map.TopMostSplats.Add(Map.SplatPool.CreateFlyingPowerUpSplat(LocalPlayer, powerUpType));
            }
            StartScreenFlash(Color.White, 0.25f);
        }

        #endregion

        #region Sounds and splats

        private Vector2 ListenerPosition => Camera.PlayerSimPosition;

        public bool CanHearSound(Vector2 position, out float maxDistance, out float loudness)
        {
            return _audioPhysicsCalculator.CanHearSound(ListenerPosition, position, out maxDistance, out loudness);
        }

        public void PlaySoundWithVisual(SoundEffectType soundEffectType, Vector2 position)
        {
            PlaySoundWithVisual(soundEffectType, position, null);
        }

        public void PlaySoundWithVisual(SoundEffectType soundEffectType, GameObject owner)
        {
            PlaySoundWithVisual(soundEffectType, owner.Body.Position, owner);
        }

        private void PlaySoundWithVisual(SoundEffectType soundEffectType, Vector2 position, GameObject owner)
        {
            SoundEffectDetail detail = SoundEffectManager.FindSoundEffect(soundEffectType);
            if (detail == null || !HasConnectionInitialised)
            {
                return;
            }

            if (CanHearSound(position, out float maxDistance, out float loudness))
            {
                SoundEffectManager.Play(detail, ListenerPosition, position, maxDistance);
                Map.AirSplats.Add(Map.SplatPool.CreateSoundWave(position, owner, detail, maxDistance));
            }
            else if (WorldManager.CanOthersHearSound(this, position, out float otherLoudness, out GameWorld otherWorld,
                out float otherMaxDistance))
            {
                SoundEffectManager.Play(detail, otherWorld.ListenerPosition, position, otherMaxDistance);
            }
        }

        public void PlayBloodSplashEffect(Vector2 position, float scale)
        {
            Map.FloorSplats.Add(Map.SplatPool.CreateBloodSplash(position, scale));
            Map.StaticFloorSplats.Add(Map.SplatPool.CreateStaticBloodSplat(position));
        }

        public void PlayBloodSprayEffect(Vector2 position, float angle, int count)
        {
            Map.SplatPool.CreateBloodParticleSprayEffectIn(Map.AirSplats, position, angle, count);
        }

        public void PlayExplosionEffect(Vector2 position, float scale)
        {
            Map.TopMostSplats.Add(Map.SplatPool.CreateExplosion(position, scale));
            Map.SplatPool.CreateScorchEffectIn(Map.FloorSplats, position, scale);
            Map.SplatPool.CreateBloodParticleExplosionEffectIn(Map.AirSplats, position, scale);
            Map.Lights.Add(Map.LightPool.CreateExplosionLightRenderer(position, scale));
            Camera.Shake(0.5f, 10f * scale);
            PlayerInputState.TurnLeftMotorOnFor(20);
            PlayerInputState.TurnRightMotorOnFor(20);
        }

        public void PlayFlashEffect(Vector2 position, float radius)
        {
            Map.AirSplats.Add(Map.SplatPool.CreateFlashSplat(position, radius));
            Map.Lights.Add(Map.LightPool.CreateFlashRenderer(position, radius));
        }

        public void PlayDoorSmashEffect(Vector2 position)
        {
            PlayWoodsplosionEffect(position);
        }

        public void PlayWoodsplosionEffect(Vector2 position)
        {
            for (int i = 0; i < 6; i++)
            {
                Map.AirSplats.Add(Map.SplatPool.CreateWoodDebris(position));
            }
        }

        public void PlayPipeSmashEffect(Vector2 position)
        {
            for (int i = 0; i < 4; i++)
            {
                Map.AirSplats.Add(Map.SplatPool.CreatePipeDebris(position));
            }
        }

        public void PlayWallSmashEffect(Vector2 position)
        {
            for (int i = 0; i < 6; i++)
            {
                Map.AirSplats.Add(Map.SplatPool.CreateBrickDebris(position));
            }
            Map.FloorSplats.Add(Map.SplatPool.CreateStaticDebris(position));
        }

        public void PlayEnteringTeleportEffect(ClientNpc npc)
        {
            Map.TopMostSplats.Add(Map.SplatPool.CreateTeleport(npc));
        }

        #endregion

        public void Dispose()
        {
            Logger.Instance.Debug("GameWorld.Dispose");
            if (IsFirstPlayer)
            {
                SteamApiHelper.ClearFriendConnect();
                SteamApiHelper.ClearFriendGroup();
                SteamApiHelper.ResetFriendStatus();
            }
            Client.Shutdown("Bye");
            PlayerInputState.Dispose();
            ScoreManager.Dispose();
            Renderer.Dispose();
        }
    }
}
