/*
 * Client-side record of the current game and stage, filled from server packets. UpdateGameInfo
 * sets mode, map and difficulty; HandleStageEvent moves the stage through start, pause, end, fail
 * and progress; UpdateStageDetails tracks the enemy count. Analytics events, saved level progress
 * and stopping the song queue happen only when the world reports the first player, and analytics
 * are also skipped in training mode. The static and instance GetStageName and GetStagePluralName
 * build stage labels per mode.
 */
using System;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services.Audio;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.ProgressRepository;
using GameAnalyticsSDK.Net;

namespace FinalDays.Client.Services.World;

internal class ClientStageManager
{
    private readonly GameWorld _gameWorld;
    /// <summary>
    /// Set only when a Start packet reports a reset, so GameDuration counts from the latest reset.
    /// </summary>
    private long _gameStartTime;

    public GameModeType GameModeType { get; private set; }
    public string MapId { get; private set; }
    public string MapLongName { get; private set; }
    public DifficultyType Difficulty { get; private set; }
    public string StageName { get; private set; }
    public int StageNumber { get; private set; }
    public int StartPlayerCount { get; private set; }
    public int StartBotCount { get; private set; }
    public bool HasEnemyCounts { get; private set; }
    public int EnemiesRemaining { get; private set; }
    public bool IsStageInProgress { get; private set; }
    public bool IsReadyToStart { get; private set; }
    public bool DidFail { get; private set; }
    public double GameDuration => RoughTimerHelper.GetSecondsElapsedSince(_gameStartTime);

    public event EventHandler StageReset;

    public ClientStageManager(GameWorld gameWorld)
    {
        _gameWorld = gameWorld;
    }

    public void UpdateGameInfo(GameInfoPacket packet)
    {
        GameModeType = packet.GameMode;
        Difficulty = packet.Difficulty;
        MapId = packet.Id;
        MapLongName = packet.LongName;
        Logger.Instance.Info($"Set game: {MapLongName} ({MapId}, Mode: {GameModeType}, Difficulty: {Difficulty})");

        // A new game clears the local player's received items and shows best scores before stage
        // events arrive.
        _gameWorld.LocalPlayer.ResetReceivedItems();

        _gameWorld.ShowBestScores();

        if (_gameWorld.IsFirstPlayer)
        {
            SongManager.Instance.StopQueue();
        }
    }

    public void HandleStageEvent(StageEventPacket packet)
    {
        switch (packet.Type)
        {
            case StageDetailType.Start:
                // IsStageInProgress comes from the packet, so a Start can describe a stage not yet
                // running, while IsReadyToStart is set either way.
                IsStageInProgress = packet.IsInProgress;
                IsReadyToStart = true;
                StageName = packet.StageName;
                StageNumber = packet.StageNumber;
                StartPlayerCount = packet.StartPlayerCount;
                StartBotCount = packet.StartBotCount;
                HasEnemyCounts = packet.HasEnemyCounts;
                Logger.Instance.Info($"Started stage: {StageName} (#{StageNumber}, {StartPlayerCount}P incl. {StartBotCount} bots), In progress: {packet.IsInProgress}");

                // report stage start if level is already running - will happen when joining mid-level
                if (packet.IsInProgress)
                {
                    if (_gameWorld.IsFirstPlayer && !_gameWorld.IsTrainingMode)
                    {
                        GameAnalyticsHelper.AddProgressionStartEvent(_gameWorld);
                    }

                    // Rankings are hidden on a mid-level join when the local player is enabled or
                    // the display shows round rankings.
                    if (_gameWorld.LocalPlayer.IsEnabled || _gameWorld.RankingDisplayType == RankingsType.Round)
                    {
                        _gameWorld.HideRankings();
                    }
                }

                // reset timer when retrying
                if (packet.WasReset)
                {
                    _gameStartTime = RoughTimerHelper.GetTimestamp();
                    // StageReset fires after the timer reset, so handlers see GameDuration
                    // starting near zero.
                    StageReset?.Invoke(this, EventArgs.Empty);
                }
                break;
            case StageDetailType.Pause:
                // Pause stops progress but keeps IsReadyToStart true, unlike End and Fail.
                IsStageInProgress = false;
                IsReadyToStart = true;
                break;
            case StageDetailType.End:
                DidFail = false;
                IsStageInProgress = false;
                IsReadyToStart = false;
                // End clears the enemy count, while Fail keeps the last reported value.
                EnemiesRemaining = 0;

                Logger.Instance.Info($"Completed stage: {StageName}");
                if (_gameWorld.IsFirstPlayer && !_gameWorld.IsTrainingMode)
                {
                    GameAnalyticsHelper.AddProgressionEventWithScore(EGAProgressionStatus.Complete, _gameWorld);
                }
                break;
            case StageDetailType.Fail:
                DidFail = true;
                IsStageInProgress = false;
                IsReadyToStart = false;

                Logger.Instance.Info($"Failed stage: {StageName}");
                if (_gameWorld.IsFirstPlayer && !_gameWorld.IsTrainingMode)
                {
                    GameAnalyticsHelper.AddProgressionEventWithScore(EGAProgressionStatus.Fail, _gameWorld);
                }
                break;
            case StageDetailType.Progress:
                if (_gameWorld.IsFirstPlayer)
                {
                    // Progress is saved per map and difficulty; a first player who is hosting also
                    // stores it as the server start level.
                    GameSaveHelper.SaveLevelProgress(MapId, Difficulty, packet.ProgressValue);

                    if (_gameWorld.GameStartOptions.IsHosting)
                    {
                        GameOptions.ServerStartLevel = packet.ProgressValue;
                    }
                }
                
                if (packet.IsCheckpoint)
                {
                    _gameWorld.EnqueueFlyingTextSplat("CHECKPOINT REACHED!", FlyingTextSplat.AchievementColor);
                }

                // Unlock notifications are checked on every progress event, and each one becomes
                // its own flying text.
                var unlockNotifications = UnlockHelper.GetUnlockNotificationsForInGame();
                if (unlockNotifications.Count > 0)
                {
                    foreach (var unlockMessage in unlockNotifications)
                    {
                        _gameWorld.EnqueueFlyingTextSplat($"UNLOCKED {unlockMessage.ToUpper()}", FlyingTextSplat.AchievementColor);
                    }
                }
                break;
        }
    }

    public void UpdateStageDetails(UpdateStageDetailsPacket packet)
    {
        EnemiesRemaining = packet.EnemiesRemaining;
    }

    public string GetStageName(int stageNumber)
    {
        return GetStageName(GameModeType, stageNumber);
    }

    public static string GetStageName(GameModeType gameMode, int stageNumber)
    {
        switch (gameMode)
        {
            case GameModeType.Story:
                // Story stages run five waves per day; e.g. stage 7 gives DAY 2/W2, and stage 5
                // gives DAY 1/W5.
                return $"DAY {(stageNumber - 1) / 5 + 1}/W{(stageNumber - 1) % 5 + 1}";
            case GameModeType.DungeonCrawl:
                // Dungeon floors use the stage number directly, e.g. stage 3 gives FLOOR B3.
                return $"FLOOR B{stageNumber}";
        }

        // Other modes fall back to the plain number.
        return stageNumber.ToString();
    }

    public string GetStagePluralName()
    {
        switch (GameModeType)
        {
            case GameModeType.Story:
                return "WAVES";
            case GameModeType.DungeonCrawl:
                return "FLOORS";
        }

        // Modes other than Story and DungeonCrawl share the generic plural.
        return "STAGES";
    }
}
