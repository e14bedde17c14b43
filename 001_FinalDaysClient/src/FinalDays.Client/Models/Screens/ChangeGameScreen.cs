/*
 * Lets the host change the running game's mode, map and bots through entries supplied by
 * GameOptionsMenuProvider. On OK a valid selection is applied and saved. Then only the parts that
 * changed are pushed to the GameServer: a ChangeOptions for a mode change and the bot setting for
 * a bot change. The screen then resumes the current game rather than starting a new one.
 */
using Microsoft.Xna.Framework;
using FinalDays.Client.Services.ScreenManagement;
using System.Linq;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Models.Missions;
using FinalDays.Common.Services.Logging;
using FinalDays.Server.Services.Server;

namespace FinalDays.Client.Models.Screens
{
    internal class ChangeGameScreen : MenuScreen
    {
        private readonly GameServer _server;
        private readonly GameOptionsMenuProvider _gameOptionsMenuProvider;

        public ChangeGameScreen(GameServer server) : base("Change Game")
        {
            _server = server;
            _gameOptionsMenuProvider = GameOptionsMenuProvider.Create(this);

            MenuEntry okMenuEntry = new MenuEntry("OK");
            okMenuEntry.Selected += ApplyChanges;

            MenuEntry cancelMenuEntry = new MenuEntry("Cancel");
            cancelMenuEntry.Selected += OnCancel;

            _gameOptionsMenuProvider.AddModeMenuEntries();
            AddMenuEntry(new SpacerMenuEntry(0.5f));

            // If we're on the server, we already initialized the matchmaker with the user's options, so we can't change them.
            if (!_server.StartOptions.DidUseMatchmaking)
            {
                _gameOptionsMenuProvider.AddBotMenuEntries();
                AddMenuEntry(new SpacerMenuEntry(0.5f));
            }

            AddMenuEntry(okMenuEntry);
            AddMenuEntry(cancelMenuEntry);
        }

        void ApplyChanges(object sender, PlayerIndexEventArgs e)
        {
            // An invalid selection leaves the screen open with nothing applied or saved.
            if (!_gameOptionsMenuProvider.IsSelectionValid())
                return;

            // Both change flags are read before ApplySettings and Save run, and these flags alone
            // decide which server fields are set below.
            bool didChangeMode = _gameOptionsMenuProvider.WereModeOptionsChanged;
            bool didChangeBots = _gameOptionsMenuProvider.WereBotOptionsChanged;

            _gameOptionsMenuProvider.ApplySettings();
            GameOptions.Save();

            if (didChangeMode)
            {
                MissionDetail mission = _gameOptionsMenuProvider.SelectedMission;
                // Difficulty is read from GameOptions after ApplySettings and Save, not from the
                // provider.
                var difficulty = GameOptions.ServerDifficulty;
                int startLevel = _gameOptionsMenuProvider.SelectedLevel;

                Logger.Instance.Info($"Host changed mode/map to: {mission.LongName} ({difficulty} difficulty, start from level {startLevel})");
                // Assigning NewOptions hands the new mission, difficulty and start level to the
                // server.
                _server.NewOptions = new ChangeOptions(mission, difficulty, startLevel);
            }
            if (didChangeBots)
            {
                Logger.Instance.Info("Host changed bots to: " + GameOptionsMenuProvider.GetBotsDescription(GameOptions.ServerBots));
                _server.Bots = GameOptions.ServerBots;
            }

            // Resume the game (rather than making a new one).
            ScreenManager.Resume();
        }
    }
}
