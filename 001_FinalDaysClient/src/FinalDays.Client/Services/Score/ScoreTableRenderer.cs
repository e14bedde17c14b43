/*
 * Draws the score overlays with a SpriteBatch: the player list or ranking table, the best-scores
 * panel for the current map and difficulty, and the global leaderboard. DrawPlayerList picks its
 * title, columns and footer from the world's RankingDisplayType. For any ranking type it uses the
 * _rankingColumns snapshot taken when SetRankingColumns last ran; otherwise it rebuilds the player
 * list on every call. SetRankingColumns also starts a slide-in that DrawPlayerList advances each
 * frame and then hands off to a short shake. Each draw method wraps its table in its own Begin/End
 * pair.
 */
using FinalDays.Client.Models.GameObjects;
using FinalDays.Client.Services.Table;
using FinalDays.Client.Services.World;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Server;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System;
using System.Linq;
using System.Text;

namespace FinalDays.Client.Services.Score
{
    internal class ScoreTableRenderer
    {
        private readonly GameWorld _gameWorld;
        private readonly GraphicsDevice _graphicsDevice;
        private readonly SpriteBatch _spriteBatch;

        /// <summary>
        /// Snapshot of the ranking table built by SetRankingColumns; null while no ranking is
        /// shown.
        /// </summary>
        private TextColumnsCellView _rankingColumns;

        /// <summary>
        /// Shared by every GetProceedMessage call and cleared at the start of each one.
        /// </summary>
        private readonly StringBuilder _tempStringBuilder = new StringBuilder();
        /// <summary>
        /// Timestamps from RoughTimerHelper.GetTimestamp that mark the start of the slide-in and
        /// shake phases.
        /// </summary>
        private long _transitionStartTime;
        private long _shakeStartTime;
        private bool _isTransitioning;
        private bool _isShaking;

        public ScoreTableRenderer(GameWorld gameWorld, GraphicsDevice graphicsDevice, SpriteBatch spriteBatch)
        {
            _gameWorld = gameWorld;
            _graphicsDevice = graphicsDevice;
            _spriteBatch = spriteBatch;
        }

        public void DrawPlayerList()
        {
            // Nothing is drawn unless the local player holds the score-screen input or some
            // ranking is being displayed.
            if (!_gameWorld.LocalPlayer.InputState.FastHasFlag(PlayerInputs.ScoreScreenFlag) && _gameWorld.RankingDisplayType == RankingsType.None)
                return;

            // The global leaderboard replaces the player table entirely, with its own title and
            // footer.
            if (_gameWorld.RankingDisplayType == RankingsType.GlobalLeaderboards)
            {
                DrawGlobalLeaderboards();
                return;
            }

            bool isRanking = _gameWorld.RankingDisplayType != RankingsType.None;
            string titleString;
            // For example, Normal with an empty RankingName in multiplayer gives "Current
            // Ranking", and None in single player gives "Stats".
            if (_gameWorld.RankingDisplayType == RankingsType.EndOfGameRankings)
                titleString = _gameWorld.IsSinglePlayer ? "Final Score" : "Final Ranking";
            else if (_gameWorld.RankingDisplayType == RankingsType.Normal)
                titleString = (string.IsNullOrEmpty(_gameWorld.RankingName) ? "Current" : _gameWorld.RankingName) + (_gameWorld.IsSinglePlayer ? " Score" : " Ranking");
            else
                titleString = _gameWorld.IsSinglePlayer ? "Stats" : "Players";

            string footerString = null;
            // The footer appears only at the end of the game, once the StageManager reports it is
            // ready to start.
            if (_gameWorld.RankingDisplayType == RankingsType.EndOfGameRankings && _gameWorld.StageManager.IsReadyToStart)
                footerString = GetProceedMessage();

            // Rankings show the frozen snapshot, while the plain player list is rebuilt here so
            // health, respawn timers and ping stay current.
            var columnsView = isRanking ? _rankingColumns : GetPlayerListColumns(isRanking: false);

            var tableView = new TableView(titleString, columnsView, footerString);

            if (_isTransitioning)
            {
                const float TRANSITION_DURATION = 0.75f;

                float seconds = (float)RoughTimerHelper.GetSecondsElapsedSince(_transitionStartTime);
                if (seconds < TRANSITION_DURATION)
                {
                    // Linear slide from 720 pixels above down to its resting place: at 0.375s,
                    // velocity is 0.5, so the y offset is -360.
                    float velocity = 1 - (seconds / TRANSITION_DURATION);
                    tableView.Offset = new Vector2(0, velocity * -720);
                }
                else
                {
                    // When the slide ends, the shake phase starts on this same frame, so the shake
                    // block below already applies an offset.
                    _isTransitioning = false;
                    _isShaking = true;
                    _shakeStartTime = RoughTimerHelper.GetTimestamp();
                }
            }

            if (_isShaking)
            {
                const float SHAKE_DURATION = 0.7f;

                float seconds = (float)RoughTimerHelper.GetSecondsElapsedSince(_shakeStartTime);
                if (seconds < SHAKE_DURATION)
                {
                    float velocity = 1 - (seconds / SHAKE_DURATION);
                    // The random offset is scaled by 10 * velocity, which shrinks linearly to 0
                    // over 0.7s (5 at 0.35s) and is redrawn every frame.
                    tableView.Offset = MyRandom.Instance.NextVector(10 * velocity);
                }
                else
                    _isShaking = false;
            }

            _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
            tableView.DrawBelowScore(_spriteBatch, _graphicsDevice);
            _spriteBatch.End();
        }

        /// <summary>
        /// Fills every column for every player and only then picks the subset to show, so all
        /// chosen columns have one line per player and their rows line up.
        /// </summary>
        private TextColumnsCellView GetPlayerListColumns(bool isRanking)
        {
            // Sort order is score first, then kills plus assists, then Id ascending so full ties
            // still keep a fixed order; at equal score, 3 kills and 2 assists (5) ranks above 4
            // kills and 0 assists.
            var sortedPlayers = _gameWorld.GameObjects.Players.OrderByDescending(p => p.Score).ThenByDescending(p => p.Kills + p.Assists).ThenBy(p => p.Id);

            var positionColumn = new TextColumnView("#", ColumnAlignment.Right);
            var nameColumn = new TextColumnView("NAME", ColumnAlignment.Left);
            var scoreColumn = new TextColumnView("SCORE", ColumnAlignment.Right);
            var healthColumn = new TextColumnView("HEALTH", ColumnAlignment.Right);
            var armourColumn = new TextColumnView("ARMOR", ColumnAlignment.Right);
            var clipsColumn = new TextColumnView("CLIPS", ColumnAlignment.Right);
            var pingColumn = new TextColumnView("PING", ColumnAlignment.Right);
            var killsColumn = new TextColumnView("KILLS", ColumnAlignment.Right);
            var assistsColumn = new TextColumnView("ASSISTS", ColumnAlignment.Right);
            var deathsColumn = new TextColumnView("DEATHS", ColumnAlignment.Right);
            var shotsColumn = new TextColumnView("SHOTS", ColumnAlignment.Right);
            var missesColumn = new TextColumnView("MISSES", ColumnAlignment.Right);
            var accuracyColumn = new TextColumnView("ACCURACY", ColumnAlignment.Right);

            int index = 0;
            int highlightedRow = -1;

            foreach (var player in sortedPlayers)
            {
                index++;

                if (player == _gameWorld.LocalPlayer)
                    highlightedRow = index + 1; // + 1 is for the header row.

                positionColumn.AddLine(index.ToString());

                nameColumn.AddLine(isRanking ? player.Name : player.NameWithClass, player.Color, outlineColor: player.ContrastColor);

                scoreColumn.AddLine(player.Score.ToString());

                // A disabled player counts as dead whatever their Health says.
                var health = player.IsEnabled ? player.Health : 0;
                if (health > 0)
                {
                    healthColumn.AddLine(player.Health.ToString(), GetHealthColor(health));
                    // Zero armour or clips still adds an empty line so this row stays aligned with
                    // the other columns.
                    armourColumn.AddLine(player.Armour > 0 ? player.Armour.ToString() : "");
                    clipsColumn.AddLine(player.TotalAmmoClips > 0 ? player.TotalAmmoClips.ToString() : "");
                }
                else
                {
                    healthColumn.AddLine("DEAD", Color.Red);

                    if (player.CanSpawnIn > 0)
                    {
                        armourColumn.AddLine("Respawn:", Color.Gray);
                        // The respawn time is rounded up, so 2.3 seconds left shows "3s".
                        clipsColumn.AddLine(Math.Ceiling(player.CanSpawnIn) + "s");
                    }
                    else
                    {
                        armourColumn.AddLine("");
                        clipsColumn.AddLine("");
                    }
                }

                pingColumn.AddLine(player.PingString, GetPingColor(player));

                killsColumn.AddLine(player.Kills.ToString());
                assistsColumn.AddLine(player.Assists.ToString());
                deathsColumn.AddLine(player.Deaths.ToString());
                shotsColumn.AddLine(player.Shots.ToString());
                missesColumn.AddLine(player.Misses.ToString());
                accuracyColumn.AddLine(player.AccuracyString);
            }

            // With zero or one player there is nothing to single out, so no row is highlighted.
            if (index <= 1)
                highlightedRow = -1;

            // Rankings add position, name and combat totals in multiplayer; the live list shows
            // only stats in single player, and private games drop the ping column.
            var columns = isRanking
                ? (_gameWorld.IsSinglePlayer
                    ? new[] { scoreColumn, killsColumn, shotsColumn, missesColumn, accuracyColumn }
                    : new[] { positionColumn, nameColumn, scoreColumn, killsColumn, assistsColumn, deathsColumn, accuracyColumn })
                : _gameWorld.IsSinglePlayer ? new[] { killsColumn, shotsColumn, missesColumn, accuracyColumn }
                : _gameWorld.IsPrivateGame ? new[] { nameColumn, scoreColumn, healthColumn, armourColumn, clipsColumn }
                : new[] { nameColumn, scoreColumn, healthColumn, armourColumn, clipsColumn, pingColumn };

            return new ColumnsWithHighlightRowView(columns, highlightedRow);
        }

        /// <summary>
        /// Takes the ranking snapshot from the current players and restarts the slide-in; switching
        /// back to None discards the snapshot and stops the slide.
        /// </summary>
        public void SetRankingColumns()
        {
            _rankingColumns = _gameWorld.RankingDisplayType != RankingsType.None ? GetPlayerListColumns(isRanking: true) : null;

            if (_gameWorld.RankingDisplayType != RankingsType.None)
            {
                _isTransitioning = true;
                _transitionStartTime = RoughTimerHelper.GetTimestamp();
            }
            else
                _isTransitioning = false;
        }

        private Color GetHealthColor(int health)
        {
            // 67 and above is green, 34 to 66 is orange, and 33 or less is red.
            return (health > 66) ? Color.Green :
                    (health > 33) ? Color.Orange : Color.Red;
        }

        private Color GetPingColor(Player player)
        {
            int ping = player.Ping;
            // A ping of exactly 16383 is shown in white, without the jitter adjustment or
            // thresholds.
            if (ping == 16383)
                return Color.White;

            // Jitter is added before the thresholds, so a 70 ms ping with 15 jitter counts as 85
            // and shows orange.
            ping += player.Jitter;

            return GetPingColor(ping);
        }

        private static Color GetPingColor(int ping)
        {
            // Below 80 is green, 80 to 159 is orange, and 160 or more is red.
            if (ping < 80)
                return Color.Green;

            if (ping < 160)
                return Color.Orange;

            return Color.Red;
        }

        public void DrawBestScores()
        {
            // The panel stays hidden while the final rankings are visible, even if best scores are
            // flagged visible.
            if (!_gameWorld.AreBestScoresVisible || _gameWorld.AreFinalRankingsVisible)
                return;

            var tableView = new TableView($"{_gameWorld.StageManager.MapLongName} ({_gameWorld.StageManager.Difficulty})", GetBestScoreColumns(), null);

            _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
            tableView.DrawBelowScore(_spriteBatch, _graphicsDevice);
            _spriteBatch.End();
        }

        private ICellView GetBestScoreColumns()
        {
            var labelColumn = new TextColumnView(null, ColumnAlignment.Left);
            var valueColumn = new TextColumnView(null, ColumnAlignment.Right);

            labelColumn.AddLine("YOUR BEST SCORE:", Color.SlateGray, ContentProvider.LargeFont);
            // A best score of zero or less is shown as "-".
            string bestScoreValue = _gameWorld.ScoreManager.BestScore > 0 ? _gameWorld.ScoreManager.BestScore.ToString() : "-";
            valueColumn.AddLine(bestScoreValue, null, ContentProvider.LargeFont);

            // Label and value lines are added in pairs so the two columns keep the same number of
            // rows.
            if (_gameWorld.ScoreManager.HasStageScores())
            {
                labelColumn.AddLine("HIGHEST STAGE SURVIVED:", Color.SlateGray, ContentProvider.LargeFont);
                valueColumn.AddLine(_gameWorld.ScoreManager.HighestStageSurvivedString, null, ContentProvider.LargeFont);

                labelColumn.AddLine("MOST " + _gameWorld.StageManager.GetStagePluralName() + " SURVIVED:", Color.SlateGray, ContentProvider.LargeFont);
                valueColumn.AddLine(_gameWorld.ScoreManager.MostStagesSurvivedString, null, ContentProvider.LargeFont);
            }

            return new TextColumnsCellView(new[] { labelColumn, valueColumn });
        }

        private void DrawGlobalLeaderboards()
        {
            // The table contents come entirely from ScoreManager; this method only adds the title
            // and footer.
            var leaderboardsTable = _gameWorld.ScoreManager.GetLeaderboardsView();
            var footerMessage = GetProceedMessage(isGlobalLeaderBoard: true);

            var globalLeaderboardsView = new TableView("Global Leaderboard", leaderboardsTable, footerMessage);

            _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null);
            globalLeaderboardsView.DrawBelowScore(_spriteBatch, _graphicsDevice);
            _spriteBatch.End();
        }

        private string GetProceedMessage(bool isGlobalLeaderBoard = false)
        {
            // The message starts with "Press " followed by the player's spawn input.
            _tempStringBuilder.Clear().Append("Press ", _gameWorld.PlayerInputState.GetSpawnInput());

            // From the rankings, with global leaderboards available, this reads "to proceed". On
            // the leaderboard itself, with best scores hidden, it reads "to try again" after a
            // failed stage and "to play again" otherwise.
            if ((!isGlobalLeaderBoard && _gameWorld.ScoreManager.HasGlobalLeaderboards) || _gameWorld.AreBestScoresVisible)
            {
                _tempStringBuilder.Append(" to proceed");
            }
            else
                _tempStringBuilder.Append(_gameWorld.StageManager.DidFail ? " to try again" : " to play again");

            // Returns a fresh string, so the shared builder can be cleared on the next call.
            return _tempStringBuilder.ToString();
        }
    }
}
