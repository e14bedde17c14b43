/*
 * Builds the paused or in-game menu. Its entries depend on whether a player name is given, whether
 * a GameServer is present, and on the command-line exit setting. Leave or exit goes through a
 * CreateOkCancel confirmation; accepting it stops the music and then either exits the game or
 * loads the main menu behind a background screen. Player Drop Out reports the controlling player's
 * index through PlayerDroppedOut and closes the menu. The other entries push options, controls
 * help, a change-game screen or a secondary menu.
 */
using System;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.ScreenManagement.Menus;
using FinalDays.Common.Models.Missions;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// The pause menu comes up over the top of the game,
    /// giving the player options to resume or quit.
    /// </summary>
    class PauseMenuScreen : MenuScreen
    {
        /// <summary>
        /// A non-null _server enables the Change Game entry and the host disconnect warning.
        /// </summary>
        readonly GameServer _server;
        /// <summary>
        /// Carries the controlling player's index, cast to int.
        /// </summary>
        public event EventHandler<int> PlayerDroppedOut;

        /// <summary>
        /// Constructor.
        /// </summary>
        public PauseMenuScreen(GameServer server, bool isPaused, string playerName)
            : base(isPaused ? "Game Paused" : "Menu")
        {
            _server = server;
            var inGame = playerName != null;

            // A player name adds a disabled heading and marks the menu as in-game, which also adds
            // Player Drop Out further down.
            if (playerName != null)
            {
                AddMenuEntry(new MenuEntry(playerName) { Enabled = false });
                AddMenuEntry(new SpacerMenuEntry());
            }

            // Create our menu entries.
            var resumeGameMenuEntry = new MenuEntry(isPaused ? "Resume Game" : "Return to Game");
            var optionsMenuEntry = new MenuEntry("Options");
            var showControlsMenuEntry = new MenuEntry("View Controls");
            var quitGameMenuEntry = new MenuEntry("Leave Game");
            var exitGameMenuEntry = new MenuEntry("Exit Game");
            

            // Hook up menu event handlers.
            resumeGameMenuEntry.Selected += OnCancel;
            optionsMenuEntry.Selected += OptionsMenuEntrySelected;
            showControlsMenuEntry.Selected += HelpMenuEntrySelected;
            quitGameMenuEntry.Selected += (sender, args) => QuitGameMenuEntrySelected(sender, args, false);
            exitGameMenuEntry.Selected += (sender, args) => QuitGameMenuEntrySelected(sender, args, true);

            // Add entries to the menu.
            AddMenuEntry(resumeGameMenuEntry);
            AddMenuEntry(new SpacerMenuEntry());
            AddMenuEntry(showControlsMenuEntry);

            // Change Game appears only when there is a server and its start mission is not a
            // TrainingMissionDetail.
            if (_server != null && !(_server.StartOptions.StartMission is TrainingMissionDetail))
            {
                var changeGameMenuEntry = new MenuEntry("Change Game");
                changeGameMenuEntry.Selected += (sender, args) => ScreenManager.AddScreen(new ChangeGameScreen(_server), args.PlayerIndex);
                AddMenuEntry(changeGameMenuEntry);
            }

            AddMenuEntry(optionsMenuEntry);

            var more = new MenuEntry("More...");
            more.Selected += (sender, args) => ScreenManager.AddScreen(new SecondaryPauseMenuScreen(), args.PlayerIndex);
            AddMenuEntry(more);

            AddMenuEntry(new SpacerMenuEntry());

            if (inGame)
            {
                // Only show this in the game
                var playerDropOutMenuEntry = new MenuEntry("Player Drop Out");
                playerDropOutMenuEntry.Selected += PlayerDropOutMenuEntrySelected;
                AddMenuEntry(playerDropOutMenuEntry);
                AddMenuEntry(new SpacerMenuEntry());
            }

            // Exactly one of Exit Game and Leave Game is added, depending on WillExitAfterGame.
            if (CommandLineOptions.WillExitAfterGame)
            {
                AddMenuEntry(exitGameMenuEntry);
            }
            else
            {
                AddMenuEntry(quitGameMenuEntry);
            }
        }

        void OptionsMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            ScreenManager.AddScreen(new OptionsMenuScreen(), e.PlayerIndex);
        }

        void HelpMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            // HelpScreen needs the controlling player's index, so without one this entry does
            // nothing.
            if (ControllingPlayer == null)
            {
                return;
            }

            ScreenManager.AddScreen(new HelpScreen((int)ControllingPlayer.Value), e.PlayerIndex);
        }

        void PlayerDropOutMenuEntrySelected(object sender, PlayerIndexEventArgs e)
        {
            if (ControllingPlayer != null)
            {
                PlayerDroppedOut?.Invoke(this, (int)ControllingPlayer.Value);
            }

            // The menu closes even when there is no controlling player and no event was raised.
            ExitScreen();
        }

        void QuitGameMenuEntrySelected(object sender, PlayerIndexEventArgs e, bool isQuitting)
        {
            var message = isQuitting
                ? "Are you sure you want to exit Final Days?"
                : "Are you sure you want to leave this game?";

            // With more than one connection on the server, the host warning is placed before the
            // question, followed by a blank line.
            if (_server != null && _server.ConnectionsCount > 1)
            {
                message =
                    "You are hosting this game and there are other players connected. Leaving this game now will disconnect these players.\n\n" +
                    message;
            }

            var confirmQuitMessageBox = MessageBoxScreen.CreateOkCancel(message);
            
            // Only Accepted is handled; cancelling just closes the box and leaves this menu open.
            confirmQuitMessageBox.Accepted += (o, args) => ConfirmQuitMessageBoxAccepted(o, args, isQuitting);

            ScreenManager.AddScreen(confirmQuitMessageBox, ControllingPlayer);
        }

        void ConfirmQuitMessageBoxAccepted(object sender, PlayerIndexEventArgs e, bool isQuitting)
        {
            // Music is stopped on both paths, before the game exits or the main menu loads.
            SongManager.Instance.Stop();

            if (isQuitting)
            {
                ScreenManager.ExitGame();
                return;
            }

            // Leaving loads a background screen and the main menu through LoadingScreen.
            LoadingScreen.Load(ScreenManager, false, null, new BackgroundScreen(), new MainMenuScreen());
        }
    }
}
