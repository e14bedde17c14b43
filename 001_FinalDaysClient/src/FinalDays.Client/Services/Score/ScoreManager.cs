/*
 * Tracks the local player's score for the HUD and keeps per-level personal records, saving them
 * locally and queuing leaderboard uploads and downloads. On each StageReset, the previous level's
 * beaten records are saved and uploaded, then the new level's records are loaded. UpdateScore,
 * UpdateMostStagesSurvived and UpdateHighestStageSurvived raise records, set "beaten" flags and
 * queue flying-text splats. RankingsShown persists again and, for final rankings, requests
 * leaderboards once queued uploads finish. Repeated calls to Update ease the displayed score
 * toward the real one.
 */
using System;
using System.Linq;
using System.Timers;
using FinalDays.Client.Models;
using FinalDays.Client.Models.Splats;
using FinalDays.Client.Services.Score.Repository;
using FinalDays.Client.Services.Table;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Packets.Server;

namespace FinalDays.Client.Services.Score;

internal class ScoreManager : IDisposable
{
    private readonly GameWorld _gameWorld;
    private readonly ILeaderboardDownloader _leaderboardDownloader;

    /// <summary>
    /// _targetScore is the score the animation is heading to, _displayScoreTimer the remaining
    /// Update steps, and _scoreIncrement the amount added per step.
    /// </summary>
    private int _targetScore;
    private int _displayScoreTimer;
    private double _displayScore;
    private double _scoreIncrement;

    private string _levelId;

    private int _bestScore;
    /// <summary>
    /// Holds the best score as loaded at the last stage reset and is not raised when the record is
    /// beaten, so DisplayBestScore can compare against it.
    /// </summary>
    private int _originalBestScore;
    /// <summary>
    /// The three beaten flags choose which records PersistBestScore writes, and are cleared on each
    /// stage reset.
    /// </summary>
    private bool _wasBestScoreBeaten;

    private int _mostStagesSurvived;
    private int _highestStageSurvived;
    private bool _wasMostStagesSurvivedBeaten;
    private bool _wasHighestStageSurvivedBeaten;

    /// <summary>
    /// Appended to the level id to key the stage records separately from the score record.
    /// </summary>
    public const string HighestStageSurvivedSuffix = "_HSS";
    public const string MostStagesSurvivedSuffix = "_MSS";

    /// <summary>
    /// The default version for GetLevelId, which appends "-V2" to every key.
    /// </summary>
    public const int ScoreVersion = 2;

    public int DisplayScore
    {
        get { return (int)_displayScore; }
    }
    public int ScoreOffset { get; set; }

    private int Score
    {
        get { return _gameWorld.LocalPlayer.Score; }
    }

    public int BestScore => _bestScore;

    public int DisplayBestScore
    {
        // Shows the old best until the animated score passes it, e.g. an original best of 500 and
        // a display of 520 gives 520.
        get { return DisplayScore <= _originalBestScore ? _originalBestScore : DisplayScore; }
    }


    public string MostStagesSurvivedString
    {
        // Zero or less means no record exists and is shown as "-".
        get { return _mostStagesSurvived <= 0 ? "-" : _mostStagesSurvived.ToString(); }
    }

    public string HighestStageSurvivedString
    {
        get { return _highestStageSurvived <= 0 ? "-" : _gameWorld.StageManager.GetStageName(_highestStageSurvived); }
    }

    public ScoreManager(GameWorld gameWorld)
    {
        _gameWorld = gameWorld;

        _leaderboardDownloader = new SteamLeaderboardDownloaderInGame();

        // AutoReset false makes the timer fire once per Start, running one delayed leaderboard
        // download.
        _delayTimer = new Timer { AutoReset = false };
        _delayTimer.Elapsed += (sender, args) => DownloadLeaderboardsOnceUploaded();

        // Both handlers are removed in Dispose.
        _gameWorld.StageManager.StageReset += OnStageReset;
        _gameWorld.RankingsShown += OnRankingsShown;
    }

    public void Update()
    {
        // A lower score is shown at once rather than animated down.
        if (Score < _displayScore)
        {
            _displayScore = Score;
        }

        // Any score change restarts the easing over at least 90 + ScoreOffset steps.
        if (_targetScore != Score)
        {
            UpdateTargetScore(90 + ScoreOffset);
        }

        if (Score > _displayScore)
        {
            // Example: display 0, score 180, 90 steps gives an increment of 2 per Update, and
            // Math.Min stops the last step from overshooting.
            _displayScore = Math.Min(_displayScore + _scoreIncrement, Score);
        }

        // ScoreOffset counts down by one per Update, so it lengthens only retargets that happen
        // soon after it was set.
        if (ScoreOffset >= 1)
        {
            ScoreOffset--;
        }

        if (_displayScoreTimer >= 1)
        {
            _displayScoreTimer--;
        }
    }

    public void UpdateTargetScore(int timerValue)
    {
        _targetScore = Score;
        // Max keeps a running animation from being shortened, e.g. 40 steps left and a request for
        // 90 gives 90, and the increment is then spread over all remaining steps.
        _displayScoreTimer = Math.Max(_displayScoreTimer, timerValue);
        _scoreIncrement = (_targetScore - _displayScore) / _displayScoreTimer;
    }

    public void UpdateScore(int newScore)
    {
        // The player's score is always set, but records are tracked only outside training.
        _gameWorld.LocalPlayer.Score = newScore;

        if (!HasBestScores() || Score <= _bestScore)
        {
            return;
        }

        // The splat appears only on the first beat this session and only when an earlier best
        // existed.
        if (!_wasBestScoreBeaten && _bestScore > 0)
        {
            _gameWorld.EnqueueFlyingTextSplat("NEW BEST SCORE!", FlyingTextSplat.PersonalBestColor);
        }

        _bestScore = Score;
        _wasBestScoreBeaten = true;
    }

    public void UpdateMostStagesSurvived(int newValue)
    {
        if (!HasStageScores())
        {
            return;
        }

        // A new record gets a personal-best splat, while any other positive count gets an info
        // splat.
        if (newValue > _mostStagesSurvived)
        {
            _mostStagesSurvived = newValue;
            _wasMostStagesSurvivedBeaten = true;
            _gameWorld.EnqueueFlyingTextSplat($"MOST {_gameWorld.StageManager.GetStagePluralName()} SURVIVED! {newValue}", FlyingTextSplat.PersonalBestColor);
        }
        else if (newValue > 0)
        {
            _gameWorld.EnqueueFlyingTextSplat($"{_gameWorld.StageManager.GetStagePluralName()} SURVIVED: {newValue}", FlyingTextSplat.InfoColor);
        }
    }

    public void UpdateHighestStageSurvived(int newValue)
    {
        if (!HasStageScores())
        {
            return;
        }

        // Equal or lower values are ignored without a splat.
        if (newValue <= _highestStageSurvived)
        {
            return;
        }

        _highestStageSurvived = newValue;
        _wasHighestStageSurvivedBeaten = true;

        _gameWorld.EnqueueFlyingTextSplat("HIGHEST STAGE SURVIVED!", FlyingTextSplat.PersonalBestColor);
    }

    private void OnStageReset(object sender, EventArgs e)
    {
        // Persisting must come before _levelId changes so records save under the previous level's
        // key; on the first reset _levelId is empty and nothing is persisted.
        PersistBestScore();

        _levelId = GetLevelId();

        // Levels with no stored record start at 0.
        _bestScore = ScorePersister.GetBestScore(_levelId)?.Score ?? 0;
        _originalBestScore = _bestScore;
        _wasBestScoreBeaten = false;

        _mostStagesSurvived = ScorePersister.GetBestScore(_levelId + MostStagesSurvivedSuffix)?.Score ?? 0;
        _wasMostStagesSurvivedBeaten = false;

        _highestStageSurvived = ScorePersister.GetBestScore(_levelId + HighestStageSurvivedSuffix)?.Score ?? 0;
        _wasHighestStageSurvivedBeaten = false;
    }


    private string GetLevelId()
    {
        return GetLevelId(_gameWorld.StageManager.MapId, _gameWorld.StageManager.Difficulty);
    }

    public static string GetLevelId(string shortName, DifficultyType difficulty, int version = ScoreVersion)
    {
        // Gives "{shortName}-{difficulty id}-V{version}" for versions above 1, with no suffix
        // otherwise, and a "DEV_" prefix in dev mode.
        var levelId = shortName + "-" + MiscHelper.GetDifficultyId(difficulty);

        if (version > 1)
        {
            levelId += $"-V{version}";
        }

        if (GlobalOptions.IsDevMode)
        {
            levelId = "DEV_" + levelId;
        }

        return levelId;
    }

    private void PersistBestScore()
    {
        if (string.IsNullOrEmpty(_levelId))
        {
            return;
        }

        // Only beaten records are written, followed by a single Save.
        if (_wasBestScoreBeaten || _wasMostStagesSurvivedBeaten || _wasHighestStageSurvivedBeaten)
        {
            if (_wasBestScoreBeaten)
            {
                ScorePersister.SetBestScore(_levelId, _bestScore, _gameWorld);
            }

            if (_wasMostStagesSurvivedBeaten)
            {
                ScorePersister.SetBestScore(_levelId + MostStagesSurvivedSuffix, _mostStagesSurvived, _gameWorld);
            }

            if (_wasHighestStageSurvivedBeaten)
            {
                ScorePersister.SetBestScore(_levelId + HighestStageSurvivedSuffix, _highestStageSurvived, _gameWorld);
            }

            ScorePersister.Save();
        }

        //We only upload scores from the first player
        if (!_gameWorld.IsFirstPlayer)
        {
            return;
        }

        // Uploads don't depend on the beaten flags: any stored record whose WasUploaded is false
        // is queued.
        UploadToSteamIfRequired(_levelId);
        UploadToSteamIfRequired(_levelId + MostStagesSurvivedSuffix);
        UploadToSteamIfRequired(_levelId + HighestStageSurvivedSuffix);
    }

    private void UploadToSteamIfRequired(string levelId)
    {
        var bestScore = ScorePersister.GetBestScore(levelId);
        if (bestScore != null && !bestScore.WasUploaded)
        {
            // The delegate waits on the upload's result, and DownloadLeaderboardsOnceUploaded
            // waits on the queue's last task.
            _uploadQueue.Enqueue(() => SteamLeaderboardHelper.UploadScoreAsync(bestScore).Result);
        }
    }

    private void OnRankingsShown(object sender, EventArgs e)
    {
        // Resetting first stops a pending delayed download before this round's uploads are queued.
        if (_gameWorld.RankingDisplayType == RankingsType.Final)
        {
            ResetLeaderboards();
        }

        PersistBestScore();

        if (_gameWorld.RankingDisplayType != RankingsType.Final)
        {
            return;
        }

        if (_gameWorld.GameObjects.Players.Count > 1)
        {
            //Hack: In multiplayer, delay the leaderboard request.
            //Otherwise small clients compared to host will upload their score just after leaderboards are requested sometimes
            //As we reset text on up each request, the updated score won't be visible on the client screen
            _delayTimer.Interval = HasStageScores() ? 5000 : 2000;
            _delayTimer.Start();
        }
        else
        {
            DownloadLeaderboardsOnceUploaded();
        }
    }

    private void DownloadLeaderboardsOnceUploaded()
    {
        //Wait for last queued task to complete to avoid downloading leaderboards before score is uploaded
        //Helps avoid client missing their personal best during rankings
        var lastTask = _uploadQueue.GetLastTask();
        // With no pending upload the download runs at once; otherwise it runs as a continuation,
        // which also runs if the upload faulted.
        if (lastTask == null || lastTask.IsCompleted)
        {
            DownloadLeaderboards();
            return;
        }

        lastTask.ContinueWith(t => DownloadLeaderboards());
    }

    public bool HasBestScores()
    {
        // Training mode keeps no best score.
        return _gameWorld.StageManager.GameModeType != GameModeType.Training;
    }

    public bool HasStageScores()
    {
        return HasStageScores(_gameWorld.StageManager.GameModeType);
    }

    public static bool HasStageScores(GameModeType gameMode)
    {
        // Only LastStand and Eradication track stage records.
        return gameMode == GameModeType.LastStand || gameMode == GameModeType.Eradication;
    }

    private void ResetLeaderboards()
    {
        // Stopping the timer drops a delayed download still pending from an earlier rankings
        // screen.
        if (_delayTimer.Enabled)
        {
            _delayTimer.Stop();
        }

        _leaderboardDownloader?.Reset(_gameWorld.StageManager.GameModeType);
    }

    private void DownloadLeaderboards()
    {
        _leaderboardDownloader?.RequestLeaderboards(_gameWorld.StageManager.GameModeType, GetLevelId(), LeaderboardType.MyRanking);
    }

    public ICellView GetLeaderboardsView()
    {
        return _leaderboardDownloader?.GetTableView();
    }

    public bool HasGlobalLeaderboards => _leaderboardDownloader != null;

    /// <summary>
    /// Holds queued leaderboard uploads, each yielding the bool result of
    /// SteamLeaderboardHelper.UploadScoreAsync.
    /// </summary>
    private readonly TaskQueue<bool> _uploadQueue = new TaskQueue<bool>();

    private readonly Timer _delayTimer;

    #region IDisposable Support
    public void Dispose()
    {
        // Saves and queues any beaten records before the timer and event subscriptions are
        // released.
        PersistBestScore();

        _delayTimer.Dispose();

        _gameWorld.StageManager.StageReset -= OnStageReset;
        _gameWorld.RankingsShown -= OnRankingsShown;
    }
    #endregion
}
