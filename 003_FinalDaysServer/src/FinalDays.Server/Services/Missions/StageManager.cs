/*
 * Runs one mission from start to finish on the server, driven by a per-tick Update call. Each tick
 * it flushes delayed stats, rankings and end messages, then either waits for the next stage's
 * start time, starts a stage, or runs the current one. A running stage spawns enemies in small
 * batches, throttles remaining-count packets, enrages enemies on timers, and checks for completion
 * or total player death. Mission-specific rules such as spawn tables, drop rates, map choice,
 * enemy totals and completion come from the MissionLogic object built in SetMission, so SetMission
 * (or Initialise) must run before Update. Stage number, loading state and timers are shared
 * between Update, StartStage, CompletedStage and EndGame, which hand control to each other across
 * ticks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using FinalDays.Common.Models.GameObjects.PowerUps;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.Maps;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Missions
{
    internal class StageManager
    {
        private readonly GameServer _server;
        private DifficultyType _difficulty;
        private MissionDetail _missionDetail;
        private MissionLogic _missionLogic;
        /// <summary>
        /// Records that connections existed on an earlier tick, so the game is reset once when the
        /// last connection drops rather than on every empty tick.
        /// </summary>
        private bool _werePlayersConnected;
        /// <summary>
        /// Enabled-player count from the previous solo/multi check; comparing against it is how the
        /// "last alive" and "reinforcements" messages fire only on a change.
        /// </summary>
        private int _lastEnabledPlayersCount;
        private ServerPlayer _soloPlayer;
        /// <summary>
        /// Forces LoadMapIfRequired to load the map even when its name matches the current one; set
        /// by ResetGame and EndGame so a new game starts on a fresh map.
        /// </summary>
        private bool _isMapDirty;
        /// <summary>
        /// True when the current stage runs on a map that has just been loaded; while set, random
        /// spawns that still use the initial budget, and every special spawn, pass spawnImmediately
        /// as false.
        /// </summary>
        private bool _wasNewMapLoaded;
        /// <summary>
        /// True while a map load begun by this manager is pending; Update skips the all-dead check
        /// and StartStage returns early until LoadMapIfRequired clears it.
        /// </summary>
        private bool _isLoadingMap;
        private DateTime _nextStageStartsAt;
        private int _lastEnemiesRemaining;
        /// <summary>
        /// Countdown of ticks after a remaining-enemies broadcast; set to 6 by
        /// NotifyOfEnemiesRemaining so several kills in quick succession produce one packet instead
        /// of one each.
        /// </summary>
        private int _ticksUntilNextUpdateSend;

        private List<EnemySpawnChance> _defaultEnemySpawnChances;

        private const int MaxEnemySpawnsPerFrame = 5;
        private int _startPlayerCount;
        private int _startBotCount;
        private int _totalEnemies;
        private int _enemiesRemainingToSpawn;
        /// <summary>
        /// Enemies of the current stage still counted against the initial spawn budget;
        /// SpawnRandomEnemies and SpawnSpecialEnemy decrement it and it never goes below zero.
        /// </summary>
        private int _initialSpawn;
        /// <summary>
        /// Seconds until the next timed enragement; decremented by one frame's duration each
        /// unpaused tick in UpdateEnragement.
        /// </summary>
        private float _nextEnragementDueIn;
        /// <summary>
        /// Seconds until an enragement caused by no player kills; OnEnemyKilledByPlayer pushes it
        /// back to 15–20 seconds on every player kill.
        /// </summary>
        private float _nextNoKillEnragementDueIn;
        private bool _hasHurried;
        private ServerPlayer _huntPlayer;
        /// <summary>
        /// Rough-timer timestamp at which player stats are sent to everyone; null when nothing is
        /// pending.
        /// </summary>
        private long? _sendStatsAt;
        /// <summary>
        /// RankingsType.None means no rankings are queued; Update compares against it before
        /// sending.
        /// </summary>
        private RankingsType _sendRankingsType;
        private string _sendRankingsName;
        private DateTime _sendRankingsAt;
        private string _sendEndMessage;
        private DateTime _sendEndMessageAt;

        /// <summary>
        /// Default wait before rankings appear, used when InitiateRankings is called without a
        /// delay.
        /// </summary>
        public const float DefaultDelayUntilRankings = 2.5f;
        public const float DefaultDelayUntilNextStage = 7.5f;

        private const float DelayUntilRankingsAfterGameLose = 3.0f;
        private const float DelayAfterGameLose = 5.0f;

        private const float DelayUntilEndMessageAfterGameWin = 4.0f;
        private const float DelayUntilRankingsAfterGameWin = 9.0f;
        private const float DelayAfterGameWin = 11.0f;

        private Dictionary<PowerUpType, float> _defaultCrateDropRates;
        private DropRateHandler _defaultEnemyDropHandler;

        public GameServer Server => _server;

        /// <summary>
        /// Uses the mission's own spawn table when it supplies one, otherwise the default table
        /// built in the constructor.
        /// </summary>
        private List<EnemySpawnChance> EnemySpawnChances =>
            _missionLogic.CustomEnemySpawnChances ?? _defaultEnemySpawnChances;

        private int MaxSpawnedEnemies { get; set; }
        private int MaxInitialSpawnedEnemies { get; set; }
        public int EnemiesRemainingToSpawn => _enemiesRemainingToSpawn;

        public int StageNumber { get; private set; }
        public bool IsGameInProgress { get; private set; }
        public bool IsStageInProgress { get; private set; }
        public DateTime StageStartedAt { get; private set; }
        private bool IsReadyToStart { get; set; }

        public MissionDetail MissionDetail => _missionDetail;
        public MissionLogic MissionLogic => _missionLogic;
        public Map CurrentMap => _server.MapManager.Map;
        public DifficultyType Difficulty => _difficulty;
        public float EnemyHealthModifier { get; private set; }
        public float DifficultyMultiplier { get; private set; }
        public float EnemyDamageModifier { get; private set; }
        /// <summary>
        /// Enemies deal 85% damage when one player or none has joined, full damage otherwise.
        /// </summary>
        public float EnemyPlayerDamageModifier =>
            _server.JoinedPlayers.Count <= 1 ? 0.85f : 1;

        /// <summary>
        /// Whole seconds left before the next stage, rounded and never negative; 0 while a stage is
        /// running. For example, 4.6 seconds left reports 5.
        /// </summary>
        public float SecondsUntilNextStage =>
            IsStageInProgress ? 0 : (float) Math.Max(Math.Round((_nextStageStartsAt - DateTime.UtcNow).TotalSeconds), 0);

        public Dictionary<PowerUpType, float> CrateDropRates =>
            _missionLogic.CustomCrateDropRates ?? _defaultCrateDropRates;

        public DropRateHandler EnemyDropHandler =>
            _missionLogic.CustomEnemyDropHandler ?? _defaultEnemyDropHandler;

        /// <summary>
        /// Running total built by IncrementGlobalEnemyDropChance and reduced by one whole unit by
        /// DecrementGlobalEnemyDropChance; ResetDrops sets it back to zero.
        /// </summary>
        private float GlobalEnemyDropChance { get; set; }

        public StageManager(GameServer server)
        {
            _server = server;

            // Spawn weights are lambdas so they are evaluated against the current StageNumber each
            // time enemies spawn. Apart from the constant first entry, each weight scales from
            // zero to its full value across a stage range; at stage 4, Bloat weighs 24 × 2/3 = 16
            // while Stalker still weighs 0.
            _defaultEnemySpawnChances = new List<EnemySpawnChance>
            {
                new EnemySpawnChance(NpcType.Zombie, () => 40.0f),
                new EnemySpawnChance(NpcType.Bloat, () => 24.0f * GetEnemyTypeChance(3, 5)),
                new EnemySpawnChance(NpcType.Stalker, () => 20.0f * GetEnemyTypeChance(5, 7)),
                new EnemySpawnChance(NpcType.Darter, () => 16.0f * GetEnemyTypeChance(8, 10)),
                new EnemySpawnChance(NpcType.TankZombie, () =>  4.0f * GetEnemyTypeChance(6, 7)),
                new EnemySpawnChance(NpcType.TankDarter, () =>   2.4f * GetEnemyTypeChance(7, 8)),
                new EnemySpawnChance(NpcType.TankStalker, () =>     2.0f * GetEnemyTypeChance(8, 9)),
                new EnemySpawnChance(NpcType.TankBloat, () =>   1.6f * GetEnemyTypeChance(9, 10))
            };

            SetDefaultDropRates();
        }

        public void Initialise(ServerStartOptions startOptions)
        {
            // Falls back to the first listed mission when the start options do not name one.
            SetMission(startOptions.StartMission ?? MissionDetails.Missions[0], startOptions.StartLevel,
                startOptions.Difficulty);
        }

        private void SetDefaultDropRates()
        {
            // Default crate contents are health or ammo only; the weights are normalised in place
            // on the next line.
            _defaultCrateDropRates = new Dictionary<PowerUpType, float>
            {
                {PowerUpType.Health, 60},
                {PowerUpType.RandomAmmo, 40}
            };

            PowerUpDetails.NormaliseDropRates(_defaultCrateDropRates);

            // The default enemy drop handler is created with a reference to this manager; each Add
            // supplies a power-up type with two numbers.
            _defaultEnemyDropHandler = new DropRateHandler(this);

            _defaultEnemyDropHandler.Add(PowerUpType.Health, 100, 1);
            _defaultEnemyDropHandler.Add(PowerUpType.PowerShot, 35, 8);
            _defaultEnemyDropHandler.Add(PowerUpType.RapidFire, 45, 3);
            _defaultEnemyDropHandler.Add(PowerUpType.SpreadShot, 75, 6);
            _defaultEnemyDropHandler.Add(PowerUpType.SpreadAuto, 40, 11);
            _defaultEnemyDropHandler.Add(PowerUpType.HighEx, 25, 13);
            _defaultEnemyDropHandler.Add(PowerUpType.Armour, 30, 16);
            _defaultEnemyDropHandler.Add(PowerUpType.HeavyAuto, 12, 10);
        }

        private void SetDifficulty(DifficultyType difficulty)
        {
            Logger.Instance.Info("Difficulty set to: " + difficulty);

            _difficulty = difficulty;

            // Any difficulty not matched below, including the normal one, gets neutral 1.0
            // modifiers.
            switch (_difficulty)
            {
                case DifficultyType.Recruit:
                    EnemyHealthModifier = 0.8f;
                    DifficultyMultiplier = 0.85f;
                    EnemyDamageModifier = 0.78f;
                    break;
                case DifficultyType.Elite:
                    EnemyHealthModifier = 1.0f;
                    DifficultyMultiplier = 1.3f;
                    EnemyDamageModifier = 1.14f;
                    break;
                case DifficultyType.Suicidal:
                    EnemyHealthModifier = 1.0f;
                    DifficultyMultiplier = 1.7f;
                    EnemyDamageModifier = 1.23f;
                    break;
                default:
                    EnemyHealthModifier = 1.0f;
                    DifficultyMultiplier = 1.0f;
                    EnemyDamageModifier = 1.0f;
                    break;
            }
        }

        /// <summary>
        /// Order matters: the difficulty is set first, then the mission logic is created, because
        /// ResetGame reads the mission's start stage, map and start weapons. All players are
        /// disabled before the reset so everyone starts the new mission from scratch.
        /// </summary>
        public void SetMission(MissionDetail missionDetail, int startLevel, DifficultyType difficulty)
        {
            Logger.Instance.Info($"Mission set to: {missionDetail.LongName} (start from level {startLevel})");

            SetDifficulty(difficulty);
            _missionDetail = missionDetail;
            _missionLogic = MissionLogicFactory.Create(this, _missionDetail);
            _missionLogic.SetStartLevel(startLevel);

            DisableAllPlayers();
            ResetGame(_server.JoinedPlayers);
        }

        /// <summary>
        /// Called once per server tick. Pending stats, rankings and end messages are sent before
        /// any stage logic, so they still go out between stages and after the game ends.
        /// </summary>
        public void Update()
        {
            // With no connections at all, the game is reset once on the transition and then the
            // tick does nothing.
            if (!_server.HasConnections)
            {
                if (_werePlayersConnected)
                {
                    ResetGame();
                    _werePlayersConnected = false;
                }

                return;
            }

            _werePlayersConnected = true;

            var players = _server.JoinedPlayers;

            // Connections may exist without any joined players; nothing advances until someone
            // joins.
            if (players.Count == 0)
            {
                return;
            }

            // Delayed sends queued by InitiateRankings and EndGame: stats first, then rankings,
            // then the end message, each fired once and then cleared.
            if (_sendStatsAt != null && RoughTimerHelper.GetTimestamp() >= _sendStatsAt.Value)
            {
                _server.SendPlayerStatsToAll();
                _sendStatsAt = null;
            }

            if (_sendRankingsType != RankingsType.None && DateTime.UtcNow >= _sendRankingsAt)
            {
                _server.SendShowRankings(_sendRankingsType, _sendRankingsName);

                // Final rankings end the game, so players are disabled when they are shown.
                if (_sendRankingsType == RankingsType.Final)
                {
                    DisableAllPlayers();
                }

                _sendRankingsType = RankingsType.None;
            }

            if (!string.IsNullOrEmpty(_sendEndMessage) && DateTime.UtcNow >= _sendEndMessageAt)
            {
                SendMessage(_sendEndMessage, ChatMessageType.EndMessageWithBody);
                _sendEndMessage = null;
            }

            UpdateSoloMultiplier(players);

            // The all-dead check is skipped while a map is loading, because players are not yet
            // spawned on it.
            if (!_isLoadingMap && IsGameInProgress)
            {
                bool isAllPlayersDead = !players.Any(p => p.IsEnabled);

                if (isAllPlayersDead)
                {
                    FailedStage();
                    return;
                }
            }

            if (!IsStageInProgress)
            {
                // Between stages, nothing happens until the start time set by CompletedStage,
                // EndGame, SkipStages or ResetGame has passed.
                if (DateTime.UtcNow < _nextStageStartsAt)
                {
                    return;
                }

                // The start is held while every joined player is still waiting to spawn: each is
                // moved to ReadyToRespawn and the ready-to-start event is broadcast once per
                // stage. The stage starts on a later tick, once at least one player has left that
                // state.
                if (players.All(p => p.IsWaitingToSpawn))
                {
                    foreach (var player in players.Where(p => p.PlayerState != PlayerState.ReadyToRespawn))
                    {
                        player.ReadyToRespawn();
                    }

                    if (!IsReadyToStart)
                    {
                        _server.PacketSender.SendToAllJoined(StageEventPacket.CreateReadyToStart());
                        IsReadyToStart = true;
                    }

                    return;
                }

                StartStage(players);

                return;
            }

            int enemiesRemaining = GetEnemyCount();
            // Stage completion and the HUD count use enemies alive plus those still queued to
            // spawn; for example, 12 alive and 30 queued gives 42.
            int totalEnemiesRemaining = enemiesRemaining + _enemiesRemainingToSpawn;

            if (_missionLogic.IsStageComplete(players, totalEnemiesRemaining))
            {
                CompletedStage();
                return;
            }

            ShowSoloMultiTransitionMessage();

            // A changed count is sent only after the throttle countdown reaches zero, so the
            // packet carries the newest total rather than one per kill.
            if (_missionLogic.HasEnemyCounts && totalEnemiesRemaining != _lastEnemiesRemaining)
            {
                if (_ticksUntilNextUpdateSend > 0)
                {
                    _ticksUntilNextUpdateSend--;
                }
                else
                {
                    NotifyOfEnemiesRemaining(totalEnemiesRemaining);
                }
            }

            UpdateEnragement(totalEnemiesRemaining);

            // Spawns top up toward MaxSpawnedEnemies, capped at five per tick. For example, with
            // 30 queued, a cap of 40 and 38 alive, min(30, 2) = 2 enemies spawn this tick.
            if (_enemiesRemainingToSpawn > 0 && enemiesRemaining < MaxSpawnedEnemies)
            {
                int spawnCount = Math.Min(_enemiesRemainingToSpawn, MaxSpawnedEnemies - enemiesRemaining);
                spawnCount = Math.Min(spawnCount, MaxEnemySpawnsPerFrame);

                SpawnRandomEnemies(spawnCount);
            }

            // Once per stage, when fewer than ten enemies remain in total, every live enemy is
            // told to hurry; StartStage clears the flag.
            if (!_hasHurried && totalEnemiesRemaining < 10)
            {
                _hasHurried = true;

                foreach (var enemy in _server.GameObjects.OfType<ServerEnemy>().Where(e => !e.IsRemoved))
                {
                    enemy.Hurry();
                }
            }
        }

        /// <summary>
        /// Enrages one enemy when only one enemy remains in total, or when either timer runs out.
        /// Both timers tick in frame steps and are skipped while the server is paused. After each
        /// trigger both timers are rerolled, so the two deadlines restart together.
        /// </summary>
        private void UpdateEnragement(int enemiesRemaining)
        {
            if (!_missionLogic.HasEnragement || _server.IsPaused)
            {
                return;
            }

            _nextEnragementDueIn -= 1f / GameServer.Framerate;
            _nextNoKillEnragementDueIn -= 1f / GameServer.Framerate;

            if (enemiesRemaining != 1 &&
                _nextEnragementDueIn > 0 &&
                _nextNoKillEnragementDueIn > 0)
            {
                return;
            }

            // Picks the last enemy in the object list that has not enraged yet; if none is left,
            // the timers are still rerolled.
            var lastEnemy = _server.GameObjects.OfType<ServerEnemy>()
                .LastOrDefault(e => !e.IsRemoved && !e.HasEnraged);

            lastEnemy?.Enrage();

            SetNextEnragementTimes();
        }

        /// <summary>
        /// Disables only enabled players locally, but always broadcasts the disable packet so every
        /// client clears its state.
        /// </summary>
        private void DisableAllPlayers()
        {
            foreach (var player in _server.JoinedPlayers)
            {
                if (player.IsEnabled)
                {
                    player.DisablePlayer();
                }
            }

            _server.PacketSender.SendToAllJoined(new DisableAllPlayersPacket());
        }

        /// <summary>
        /// Waits three seconds into a stage, then compares the enabled-player count with the
        /// previous check. Dropping from several to one tells the survivor they are last alive.
        /// Rising from one to several tells the remembered solo player that help arrived, then
        /// forgets them.
        /// </summary>
        private void ShowSoloMultiTransitionMessage()
        {
            if (!IsStageInProgress || (DateTime.UtcNow - StageStartedAt).TotalSeconds < 3)
            {
                return;
            }

            int enabledPlayersCount = _server.EnabledPlayers.Count;

            if (enabledPlayersCount == 1)
            {
                _soloPlayer = _server.EnabledPlayers[0];

                if (_lastEnabledPlayersCount > 1)
                {
                    _server.SendMessageToPlayer("You're the last alive!", _soloPlayer, ChatMessageType.BigServerMessage);
                }
            }
            else if (enabledPlayersCount > 1)
            {
                if (_lastEnabledPlayersCount == 1)
                {
                    _server.SendMessageToPlayer("Reinforcements have arrived!", _soloPlayer, ChatMessageType.BigServerMessage);
                }

                _soloPlayer = null;
            }

            _lastEnabledPlayersCount = enabledPlayersCount;
        }

        /// <summary>
        /// While the mission allows it and exactly one player is enabled, that player gets a 0.10
        /// solo bonus; everyone else, and everyone in a group, gets 0.
        /// </summary>
        private void UpdateSoloMultiplier(List<ServerPlayer> players)
        {
            bool isSolo = _missionLogic.HasSoloMultiplier && _server.EnabledPlayers.Count == 1;

            foreach (var player in players)
            {
                player.SoloBonus = isSolo && player.IsEnabled ? 0.10f : 0;
            }
        }

        /// <summary>
        /// Recomputes every entry's weight for the current stage and passes the sum to each entry
        /// before choosing types for this batch.
        /// </summary>
        private void SpawnRandomEnemies(int spawnCount)
        {
            float weightSum = 0;

            foreach (var spawnChance in EnemySpawnChances)
            {
                weightSum += spawnChance.CalculateWeight();
            }

            foreach (var spawnChance in EnemySpawnChances)
            {
                spawnChance.CalculateChance(weightSum);
            }

            for (int i = 0; i < spawnCount; i++)
            {
                // Enemies in the initial budget on a freshly loaded map spawn with
                // spawnImmediately false; all later ones, or all on a reused map, spawn with it
                // true.
                bool spawnImmediately = _initialSpawn <= 0 || !_wasNewMapLoaded;

                float value = MyRandom.Instance.NextSingle();

                float prevChance = 0;
                var npcType = EnemySpawnChances[0].Type;

                // Walks the table from the last entry down to index 1, treating each Chance as a
                // band stacked on the previous ones. For example, with last two chances of 0.05
                // and 0.10, a roll of 0.12 misses the first band (0.05) and lands in the second
                // (0.15). A roll past every band keeps the first entry's type.
                for (int j = EnemySpawnChances.Count - 1; j > 0; j--)
                {
                    prevChance += EnemySpawnChances[j].Chance;

                    if (value >= prevChance)
                    {
                        continue;
                    }

                    npcType = EnemySpawnChances[j].Type;
                    break;
                }

                // When the mission logic cannot place an enemy, the rest of this batch is
                // abandoned; the queued count is unchanged, so a later tick retries.
                if (!_missionLogic.TrySpawnEnemy(npcType, spawnImmediately, out var enemy))
                {
                    break;
                }

                // Set by SpawnEnemiesAndHuntPlayer; every enemy spawned until the next stage
                // starts targets that player.
                if (_huntPlayer != null)
                {
                    enemy.Behaviour.HuntPlayer(_huntPlayer);
                }

                if (_initialSpawn > 0)
                {
                    _initialSpawn--;
                }

                _enemiesRemainingToSpawn--;
            }
        }

        /// <summary>
        /// Returns to the mission's start stage with no game or stage running, clears enemies and
        /// drops, and marks the map dirty so it is reloaded. When a player list is given, game and
        /// stage info are sent and each player is reset with the mission's start weapons. The
        /// no-argument form is used when all connections are gone.
        /// </summary>
        private void ResetGame(List<ServerPlayer> players = null)
        {
            Logger.Instance.Debug("StageManager.ResetGame");

            StageNumber = _missionLogic.StartStage;
            IsGameInProgress = false;
            IsStageInProgress = false;
            IsReadyToStart = false;

            DespawnEnemies();
            ResetDrops();

            // Setting the start time to now lets the next stage begin as soon as players are
            // ready.
            _nextStageStartsAt = DateTime.UtcNow;
            _sendRankingsType = RankingsType.None;
            _sendEndMessage = null;

            _isMapDirty = true;

            LoadMapIfRequired();

            if (players != null)
            {
                SendGameInfo();
                NotifyOfStageDetails(true);

                // Reset all players (if any).
                foreach (var player in players)
                {
                    player.ResetAll(_missionLogic.StartWeapons);
                }
            }
        }

        private void ResetDrops()
        {
            Logger.Instance.Debug("StageManager.ResetDrops");

            DespawnPowerUps();

            GlobalEnemyDropChance = 0;
            // Resets whichever drop handler is active, the mission's own or the default.
            EnemyDropHandler.Reset();
        }

        /// <summary>
        /// Linear ramp from 0 at startStage − 1 up to 1 at peakStage, clamped to [0, 1]. For (3,
        /// 5): stage 2 gives 0/3 = 0, stage 4 gives 2/3, and stage 5 or later gives 1.
        /// </summary>
        private float GetEnemyTypeChance(int startStage, int peakStage)
        {
            return MathHelper.Clamp((float) (StageNumber - (startStage - 1)) / (peakStage - (startStage - 1)),
                0, 1);
        }

        private void DespawnEnemies()
        {
            foreach (var enemy in _server.GameObjects.OfType<ServerEnemy>().Where(e => !e.IsRemoved))
            {
                enemy.Remove();
            }

            // Clears the spawn queue so removed enemies are not replaced.
            _enemiesRemainingToSpawn = 0;
        }

        private void DespawnPowerUps()
        {
            foreach (var powerUp in _server.GameObjects.OfType<PowerUp>().Where(p => !p.IsRemoved))
            {
                powerUp.Remove();
            }
        }

        /// <summary>
        /// Returns without starting when a map load is pending; Update then retries on later ticks,
        /// because IsStageInProgress stays false.
        /// </summary>
        private void StartStage(List<ServerPlayer> players)
        {
            LoadMapIfRequired();

            if (_isLoadingMap)
            {
                return;
            }

            Logger.Instance.Debug($"StartStage({StageNumber})");

            // The first stage of a game also resets drops, stats, vitals, weapons and survival
            // counts. Later stages keep them unless the mission asks otherwise.
            bool isNew = !IsGameInProgress;
            IsGameInProgress = true;
            IsStageInProgress = true;
            StageStartedAt = DateTime.UtcNow;
            _hasHurried = false;
            _huntPlayer = null;

            DespawnEnemies();

            if (isNew)
            {
                ResetDrops();
                _wasNewMapLoaded = true;
            }

            bool shouldRestoreHealth = _missionLogic.WillRestoreHealthOnSpawn || isNew;
            List<PlayerSpawnSubpacket> playerSpawnParameters = new List<PlayerSpawnSubpacket>();

            // Spawn any players that are not already enabled.
            foreach (var player in players)
            {
                // Only disabled players are spawned here; enabled ones stay where they are.
                if (!player.IsEnabled)
                {
                    // Already enabled players may have just revived.
                    bool isAlreadyActive = player.PlayerState == PlayerState.Active;
                    var position = _server.MapManager.PositionFinder.GetRandomPlayerPosition();

                    if (player.TrySpawn(position, shouldRestoreHealth))
                    {
                        playerSpawnParameters.Add(new PlayerSpawnSubpacket(player, isAlreadyActive));
                    }
                }

                if (isNew || _missionLogic.WillResetStats)
                {
                    player.ResetStats();
                }

                if (isNew)
                {
                    player.ResetVitals();
                    player.ResetWeapons(_missionLogic.StartWeapons);
                    player.StagesSurvived = 0;
                }

                player.StageScore = 0;
                player.WasDamagedThisStage = false;
                player.WasKilledThisStage = false;
            }

            // All spawns go out in one packet, and only when at least one player actually spawned.
            if (playerSpawnParameters.IsNotEmpty())
            {
                _server.PacketSender.SendToAllJoined(new PlayerSpawnsPacket(playerSpawnParameters));
            }

            SendBigMessage(_missionLogic.GetStageMessage());

            // Joins one line per drop the handler reports for this stage; an empty result sends no
            // message.
            string dropsUnlockedText = string.Join("\n",
                EnemyDropHandler.GetUnlockedDrops(StageNumber)
                    .Select(t => "DROP UNLOCKED: " + PowerUpDetails.Get(t).ShortName.ToUpper()));

            if (!string.IsNullOrEmpty(dropsUnlockedText))
            {
                SendMessage(dropsUnlockedText, ChatMessageType.SecondaryBigMessage);
            }

            // In exhibit mode, human players still waiting in ReadyToRespawn are left out of the
            // count that sizes the stage, while bots always count.
            _startPlayerCount = GlobalOptions.IsExhibitMode
                ? players.Count(p => p.PlayerState != PlayerState.ReadyToRespawn || p is BotPlayer)
                : players.Count;
            _startBotCount = players.Count(p => p is BotPlayer);
            _totalEnemies = _missionLogic.GetTotalEnemies(_startPlayerCount);

            Logger.Instance.Debug($"Total enemies: {_totalEnemies} (Players: {_startPlayerCount})");

            _enemiesRemainingToSpawn = _totalEnemies;
            // The initial budget is the stage's total, limited by the number of spawn placeholders
            // worked out in SetMaxSpawnedEnemies.
            _initialSpawn = Math.Min(_enemiesRemainingToSpawn, MaxInitialSpawnedEnemies);

            // Special enemies are spawned after the queue is filled because SpawnSpecialEnemy
            // takes each one out of it.
            _missionLogic.SpawnSpecialEnemies(_startPlayerCount);

            NotifyOfStageDetails(isNew || _missionLogic.WillResetStats);

            SetInitialEnragementTimes();
        }

        /// <summary>
        /// The count is the base count times the mission's player multiplier, truncated; for
        /// example, 3 × 1.5 = 4.5 gives 4. With no type given, each spawn picks randomly from a
        /// contiguous block of enum values starting at 4.
        /// </summary>
        public void SpawnTanks(NpcType? type, int baseCount, int totalPlayers, MapPlaceholderType placeholder = MapPlaceholderType.SpecialEnemy)
        {
            int count = (int) (baseCount * _missionLogic.GetPlayersMultiplier(totalPlayers));

            for (int i = 0; i < count; i++)
            {
                var npcType = type ?? (NpcType) (4 + MyRandom.Instance.Next(4));
                SpawnSpecialEnemy(npcType, placeholder);
            }
        }

        /// <summary>
        /// Splits the player multiplier into whole extra copies plus a per-copy scale. For example,
        /// 2.5 becomes 2 copies, each scaled by 1.25, so two bosses at 1.25× health and score stand
        /// in for 2.5×.
        /// </summary>
        public void SpawnBosses(NpcType? type, int baseCount, int totalPlayers, MapPlaceholderType placeholder = MapPlaceholderType.SpecialEnemy)
        {
            float multiplier = _missionLogic.GetPlayersMultiplier(totalPlayers);
            int multipliedCount = (int) multiplier;
            multiplier /= multipliedCount;

            for (int i = 0; i < baseCount; i++)
            {
                var npcType = type ?? (NpcType) (8 + MyRandom.Instance.Next(4));

                for (int j = 0; j < multipliedCount; j++)
                {
                    var enemy = SpawnSpecialEnemy(npcType, placeholder);

                    // Boss health also scales with difficulty, while score and drop chance scale
                    // only with the player multiplier.
                    enemy.Health = (int) (enemy.Health * multiplier * DifficultyMultiplier);
                    enemy.RemainingScore = (int) (enemy.RemainingScore * multiplier);
                    enemy.PowerUpDropChance *= multiplier;
                }
            }
        }

        /// <summary>
        /// Special enemies use up the same initial budget and queue as random spawns, so they count
        /// toward the stage total. They spawn immediately only when the map was not newly loaded.
        /// </summary>
        private ServerEnemy SpawnSpecialEnemy(NpcType type, MapPlaceholderType placeholder)
        {
            if (_initialSpawn > 0)
            {
                _initialSpawn--;
            }

            _enemiesRemainingToSpawn--;

            bool spawnImmediately = !_wasNewMapLoaded;

            return _server.SpawnSpecialEnemy(type, placeholder, spawnImmediately);
        }

        private void SetInitialEnragementTimes()
        {
            // The first enragements of a stage come later: 75–90 seconds timed and 30–45 seconds
            // without a kill. Later ones come after 45–60 and 15–20 seconds.
            _nextEnragementDueIn = MyRandom.Instance.NextSingleInclusive(75, 90);
            _nextNoKillEnragementDueIn = MyRandom.Instance.NextSingleInclusive(30, 45);
        }

        private void SetNextEnragementTimes()
        {
            _nextEnragementDueIn = MyRandom.Instance.NextSingleInclusive(45, 60);
            SetNextNoKillEnragementTime();
        }

        private void SetNextNoKillEnragementTime()
        {
            _nextNoKillEnragementDueIn = MyRandom.Instance.NextSingleInclusive(15, 20);
        }

        /// <summary>
        /// With a player given, only that player is sent the count, and the broadcast throttle and
        /// last-sent value are left unchanged.
        /// </summary>
        private void NotifyOfEnemiesRemaining(int enemiesRemaining, ServerPlayer player = null)
        {
            var packet = new UpdateStageDetailsPacket(enemiesRemaining);

            if (player == null)
            {
                _server.PacketSender.SendToAllJoined(packet);

                // Do not send enemies remaining again this frame (prevent
                // packet spamming when more than one enemy is killed at once).
                _lastEnemiesRemaining = enemiesRemaining;
                _ticksUntilNextUpdateSend = 6;
            }
            else
            {
                player.SendPacket(packet);
            }
        }

        public void OnEnemyKilledByPlayer()
        {
            SetNextNoKillEnragementTime();
        }

        public void SendGameInfo(ServerPlayer player = null)
        {
            var packet = new GameInfoPacket(_missionDetail, _difficulty);

            if (player == null)
            {
                _server.PacketSender.SendToAllJoined(packet);
            }
            else
            {
                player.SendPacket(packet);
            }
        }

        /// <summary>
        /// Sends the stage begin event, to everyone or to one player. When the mission shows enemy
        /// counts, the current total follows so the receiver's HUD is correct straight away.
        /// </summary>
        public void NotifyOfStageDetails(bool wasStageReset, ServerPlayer player = null)
        {
            var packet = StageEventPacket.CreateBegin(_missionLogic.GetStageName(), StageNumber, _startPlayerCount, _startBotCount, _missionLogic.HasEnemyCounts,
                IsStageInProgress, wasStageReset);

            if (player == null)
            {
                _server.PacketSender.SendToAllJoined(packet);
            }
            else
            {
                player.SendPacket(packet);
            }

            if (_missionLogic.HasEnemyCounts)
            {
                int totalEnemiesRemaining = GetEnemyCount() + _enemiesRemainingToSpawn;
                NotifyOfEnemiesRemaining(totalEnemiesRemaining, player);
            }
        }

        /// <summary>
        /// Counts every enemy object not yet removed, including ones that have not finished
        /// spawning.
        /// </summary>
        private int GetEnemyCount()
        {
            int enemiesRemaining = 0;

            foreach (var gameObject in _server.GameObjects)
            {
                if (!gameObject.IsRemoved && gameObject is ServerEnemy)
                {
                    enemiesRemaining++;
                }
            }

            return enemiesRemaining;
        }

        /// <summary>
        /// Moves the stage number forward and ends the running stage without despawning anything.
        /// The next Update goes through the ready-to-start path, and StartStage then clears the old
        /// enemies. Counts below one are ignored.
        /// </summary>
        public void SkipStages(int stages)
        {
            if (stages < 1)
            {
                return;
            }

            StageNumber += stages;

            _sendRankingsType = RankingsType.None;
            _sendEndMessage = null;

            IsStageInProgress = false;
            IsReadyToStart = false;

            _nextStageStartsAt = DateTime.UtcNow;
        }

        private void FailedStage()
        {
            Logger.Instance.Debug($"FailedStage({StageNumber})");

            _server.PacketSender.SendToAllJoined(StageEventPacket.CreateFailed());
            EndGame("GAME\nOVER", true);
        }

        /// <summary>
        /// A loss shows its message at once, with rankings after 3 seconds and the restart after 5.
        /// A win delays its message by 4 seconds, rankings by 9 and the restart by 11. Either way
        /// the stage number moves to the mission's continue stage and the map is marked dirty for
        /// reload.
        /// </summary>
        private void EndGame(string message, bool didFail)
        {
            if (didFail)
            {
                SendMessage(message, ChatMessageType.EndMessage);
            }
            else
            {
                _sendEndMessage = message;
                _sendEndMessageAt = DateTime.UtcNow.AddSeconds(DelayUntilEndMessageAfterGameWin);
            }

            InitiateRankings(RankingsType.Final, didFail ? DelayUntilRankingsAfterGameLose : DelayUntilRankingsAfterGameWin);

            StageNumber = _missionLogic.GetContinueStage();
            IsGameInProgress = false;
            IsStageInProgress = false;
            IsReadyToStart = false;
            _isMapDirty = true;
            _nextStageStartsAt = DateTime.UtcNow.AddSeconds(didFail ? DelayAfterGameLose : DelayAfterGameWin);
        }

        /// <summary>
        /// Order matters: mission completion handling and the completed event come first, then
        /// bonuses, then the finish check. Only when the mission is not finished does the stage
        /// number advance, with a mission-defined pause before the next stage.
        /// </summary>
        private void CompletedStage()
        {
            Logger.Instance.Debug($"StageComplete({StageNumber})");

            _missionLogic.OnStageCompleted(_server.JoinedPlayers);
            _server.PacketSender.SendToAllJoined(StageEventPacket.CreateCompleted());

            SendBigMessage(_missionLogic.GetStageCompleteMessage());

            ApplyStageBonuses();

            if (_missionLogic.HasFinished())
            {
                // Incremented before EndGame, which then replaces it with the mission's continue
                // stage.
                StageNumber++;
                EndGame(_missionLogic.GetFinishMessage(), false);
                return;
            }

            _missionLogic.InitiateRankingsIfApplicable();

            _nextStageStartsAt = DateTime.UtcNow.AddSeconds(_missionLogic.GetDelayUntilNextStage());
            StageNumber++;
            IsStageInProgress = false;
            IsReadyToStart = false;
        }

        /// <summary>
        /// For each enabled player, not dying this stage pays 20% of the stage score and taking no
        /// damage pays 30%. For example, a score of 500 gives 100 + 150. Convert.ToInt32 rounds
        /// halves to even. The bonus packet is sent when either bonus is non-zero or the player
        /// survived, and only survivors add to StagesSurvived.
        /// </summary>
        private void ApplyStageBonuses()
        {
            foreach (var player in _server.JoinedPlayers)
            {
                if (!player.IsEnabled)
                {
                    continue;
                }

                int noDeathBonus = player.WasKilledThisStage ? 0 : Convert.ToInt32(player.StageScore * 0.2);
                int noDamageBonus = player.WasDamagedThisStage ? 0 : Convert.ToInt32(player.StageScore * 0.3);
                int survivedStageNumber = 0;

                if (!player.WasKilledThisStage)
                {
                    player.StagesSurvived++;
                    survivedStageNumber = StageNumber;
                }

                if (noDeathBonus > 0 || noDamageBonus > 0 || !player.WasKilledThisStage)
                {
                    player.SendPacket(new SpecialBonusesPacket(noDeathBonus, noDamageBonus,
                        player.StagesSurvived, survivedStageNumber));
                }

                player.IncrementScore(noDeathBonus + noDamageBonus);
            }
        }

        private void SendBigMessage(string message)
        {
            SendMessage(message, ChatMessageType.BigServerMessage);
        }

        private void SendMessage(string message, ChatMessageType type = ChatMessageType.ServerMessage)
        {
            _server.SendMessageToAllPlayers(message, type);
        }

        /// <summary>
        /// Stats are sent about 0.6 seconds after the call, and rankings after the given delay. A
        /// second call before they fire replaces the pending rankings type, name and time.
        /// </summary>
        public void InitiateRankings(RankingsType rankingsType, float delayUntilRankings = DefaultDelayUntilRankings,
            string name = null)
        {
            _sendStatsAt = RoughTimerHelper.GetTimestamp() + RoughTimerHelper.ConvertFromSeconds(0.6);
            _sendRankingsType = rankingsType;
            _sendRankingsName = name;
            _sendRankingsAt = DateTime.UtcNow.AddSeconds(delayUntilRankings);
        }

        /// <summary>
        /// When the wanted map is already current and not dirty, a load started here that is still
        /// running keeps _isLoadingMap set. When that load has just finished, the flag is cleared
        /// and this call returns, so StartStage waits one more tick. Otherwise the map is reused,
        /// spawns are treated as not on a new map, and only a changed ambient light level is sent.
        /// </summary>
        private void LoadMapIfRequired()
        {
            string mapName = _missionLogic.GetMapName();

            if (!_isMapDirty && mapName == _server.MapManager.CurrentMapName)
            {
                if (_server.MapManager.IsLoading)
                {
                    return;
                }

                if (_isLoadingMap)
                {
                    _isLoadingMap = false;
                    return;
                }

                Logger.Instance.Debug("Load map not required");

                _wasNewMapLoaded = false;

                float ambientLightLevel = _missionLogic.GetAmbientLightLevel();

                if (CurrentMap.AmbientLightLevel != ambientLightLevel)
                {
                    _server.MapManager.UpdateAndSendAmbientLightLevel(ambientLightLevel);
                }

                return;
            }

            _server.MapManager.BeginLoadingMap(_missionLogic.GetMapLoader(), OnFinishMapLoad);

            _isMapDirty = false;
            _wasNewMapLoaded = true;
            // Copies the manager's loading state, so a load that has already finished here leaves
            // the flag false and StartStage can proceed in the same call.
            _isLoadingMap = _server.MapManager.IsLoading;

            SteamServerHelper.SetMapName(_missionDetail, _difficulty);
        }

        /// <summary>
        /// Runs when the map manager finishes loading: spawn caps are computed from the new map's
        /// placeholders before the mission places its objects.
        /// </summary>
        private void OnFinishMapLoad()
        {
            SetMaxSpawnedEnemies();
            _missionLogic.SpawnObjects();
        }

        private void SetMaxSpawnedEnemies()
        {
            int enemySpawnPoints = _server.MapManager.GetPlaceholderCount(MapPlaceholderType.Enemy);

            // Adds staged-enemy placeholders one enum value after another, stopping at the first
            // value the map has no entry for.
            for (var placeholder = MapPlaceholderType.StagedEnemy;
                CurrentMap.Placeholders.TryGetValue(placeholder, out var positions);
                placeholder++)
            {
                enemySpawnPoints += positions.Count;
            }

            // The live-enemy cap is the mission's value capped at 200. The initial budget is
            // further limited by the spawn points counted above; for example, 60 points and a cap
            // of 40 give 40.
            MaxSpawnedEnemies = Math.Min(_missionLogic.GetMaxSpawnedEnemies(), 200);
            MaxInitialSpawnedEnemies = Math.Min(enemySpawnPoints, MaxSpawnedEnemies);

            Logger.Instance.Debug($"Max spawned enemies: {MaxSpawnedEnemies}, placeholders: {enemySpawnPoints}, max initial spawned: {MaxInitialSpawnedEnemies}");
        }

        public void Interact(ServerPlayer player)
        {
            _missionLogic.Interact(player);
        }

        /// <summary>
        /// Replaces the spawn queue and initial budget with the given count rather than adding to
        /// them. Update then spawns these enemies, each hunting the given player.
        /// </summary>
        public void SpawnEnemiesAndHuntPlayer(int count, ServerPlayer player)
        {
            _huntPlayer = player;
            _initialSpawn = count;
            _enemiesRemainingToSpawn = count;
        }

        public void SetLevelProgress(int value)
        {
            Logger.Instance.Debug("StageManager.SetLevelProgress: " + value);

            // Tells clients whether the mission still has levels to go when the progress value is
            // sent.
            bool setNextExhibitLevelIfIsEnabled = !_missionLogic.HasFinished();

            _server.PacketSender.SendToAllJoined(StageEventPacket.CreateSetProgress(value, setNextExhibitLevelIfIsEnabled));
        }

        /// <summary>
        /// Adds the drop chance scaled down by a capacity that grows with the mission's drop scale
        /// and with difficulty. For example, with a scale of 1 and multiplier 1, capacity is (9 +
        /// 6) × 1 = 15, so a 0.3 chance adds 0.02. Returns the new total.
        /// </summary>
        public float IncrementGlobalEnemyDropChance(float dropChance)
        {
            float capacity = (9 + _missionLogic.EnemyDropScale * 6) * DifficultyMultiplier;

            GlobalEnemyDropChance += dropChance / capacity;

            return GlobalEnemyDropChance;
        }

        public void DecrementGlobalEnemyDropChance()
        {
            // Takes one whole unit off the running total; nothing here stops it going below zero.
            GlobalEnemyDropChance--;
        }
    }
}
