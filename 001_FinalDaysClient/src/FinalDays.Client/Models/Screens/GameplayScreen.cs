using System;
using System.Linq;
using FinalDays.Client.Services.Audio;
using FinalDays.Client.Services.Input;
using FinalDays.Client.Services.ScreenManagement;
using FinalDays.Client.Services.World;
using FinalDays.Common.Helpers;
using FinalDays.Common.Services.Input;
using FinalDays.Common.Services.Logging;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;

namespace FinalDays.Client.Models.Screens
{
    /// <summary>
    /// The game itself: runs the in-process server when hosting, joins the server and updates and draws the local
    /// players' worlds.
    /// </summary>
    class GameplayScreen : GameScreen
    {
        private GameStartOptions _gameStartOptions;
        private GameServer _server;
        private GameWorldManager _worldManager;
        private bool _hasDisconnected;

        public GameplayScreen(GameStartOptions gameStartOptions)
        {
            _gameStartOptions = gameStartOptions;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            StartGame();
        }

        private void StartGame()
        {
            _hasDisconnected = false;
            if (_gameStartOptions.IsHosting)
            {
                StartServer();
            }

            _worldManager = new GameWorldManager(this, _gameStartOptions);
            _worldManager.Disconnected += OnDisconnected;
            _worldManager.AddFirstPlayer(ControllingPlayer.HasValue ? (int)ControllingPlayer.Value : -1);
        }

        private void StartServer()
        {
            ServerStartOptions serverStartOptions = new ServerStartOptions
            {
                IsSelfHosted = true,
                MaxPlayers = _gameStartOptions.ServerMaxPlayers,
                Visibility = _gameStartOptions.Visibility,
                Port = _gameStartOptions.ServerPort,
                IsHidden = _gameStartOptions.IsServerHidden,
                IsUpnpDisabled = _gameStartOptions.IsUpnpDisabled,
                Name = GameOptions.PlayerName,
                StartMission = _gameStartOptions.Mission,
                Difficulty = _gameStartOptions.Difficulty,
                StartLevel = _gameStartOptions.StartLevel,
                Bots = _gameStartOptions.Bots,
                DoBotsSpawnWithoutOthers = _gameStartOptions.DoBotsSpawnWithoutOthers,
                AreBotsAllLeaders = _gameStartOptions.AreBotsAllLeaders,
                DidUseMatchmaking = _gameStartOptions.DidUseMatchmaking
            };

            _server = new GameServer(serverStartOptions);
            _server.Start();
            Logger.Instance.Info($"Hosting a game on port {_server.Port}");

            // The host joins its own server over loopback
            _gameStartOptions.ServerAddress = "127.0.0.1";
            _gameStartOptions.ServerPort = _server.Port;
        }

        /// <summary>
        /// Leaves the current game and joins another server (a Steam join request while in game).
        /// </summary>
        public void ChangeServer(GameStartOptions gameStartOptions)
        {
            Logger.Instance.Info($"Changing server to {gameStartOptions.ServerAddress}:{gameStartOptions.ServerPort}");
            EndGame();
            _gameStartOptions = gameStartOptions;
            StartGame();
        }

        private void EndGame()
        {
            if (_worldManager != null)
            {
                _worldManager.Disconnected -= OnDisconnected;
                _worldManager.Dispose();
                _worldManager = null;
            }
            if (_server != null)
            {
                _server.Stop("Host left the game");
                _server = null;
            }
        }

        public override void UnloadContent()
        {
            EndGame();
            base.UnloadContent();
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            base.Update(gameTime, otherScreenHasFocus, false);

            if (_worldManager == null)
            {
                return;
            }

            if (IsActive)
            {
                // Nothing is open over the game: stop asking the server to pause
                foreach (GameWorld gameWorld in _worldManager)
                {
                    gameWorld.IsRequestingPause = false;
                }
            }

            _worldManager.Update(gameTime);
        }

        public override void HandleInput(MenuInputState input)
        {
            if (_worldManager == null || _hasDisconnected)
            {
                return;
            }

            if (GlobalOptions.IsDevMode && InputHandler.WasKeyPressed(Keys.F2))
            {
                ScreenManager.AddScreen(new DebugMenuScreen(), ControllingPlayer);
                return;
            }

            foreach (GameWorld gameWorld in _worldManager)
            {
                if (gameWorld.IsBlockingInput)
                {
                    continue;
                }

                IControllerActionHandler actionHandler = gameWorld.PlayerInputState.ActionHandler;
                if (actionHandler.WasActionJustPressed(ActionInputType.InGameMenu) ||
                    actionHandler.WasActionJustPressed(ActionInputType.SpectatorMenu))
                {
                    OpenPauseMenu(gameWorld);
                    return;
                }

                if (gameWorld.PlayerInputState.WasHelpPressed())
                {
                    if (gameWorld.ControllerIndex >= 0)
                    {
                        gameWorld.IsHelpVisible = !gameWorld.IsHelpVisible;
                    }
                    else
                    {
                        ScreenManager.AddScreen(new HelpScreen(gameWorld.ControllerIndex), (PlayerIndex)gameWorld.ControllerIndex);
                        return;
                    }
                }
            }

            // A controller that plays in no world joins the game (split-screen) when its Start button is pressed
            foreach (IControllerActionHandler controller in ActionInputHandler.ControllerActionHandlers)
            {
                if (controller.Id < 0 || _worldManager.IsControllerAssigned(controller.Id))
                {
                    continue;
                }
                controller.ActivateActionSet(ActionInputSetType.InGame);
                if (controller.WasActionJustPressed(ActionInputType.InGameMenu))
                {
                    _worldManager.AddPlayer(controller.Id);
                    return;
                }
            }
        }

        private void OpenPauseMenu(GameWorld gameWorld)
        {
            // The server pauses when every player in the game asks for it
            bool isPaused = gameWorld.GameObjects.Players.Count <= _worldManager.Count;
            foreach (GameWorld world in _worldManager)
            {
                world.IsRequestingPause = true;
            }

            string playerName = _worldManager.Count > 1 ? _worldManager.GetName(gameWorld) : null;
            PauseMenuScreen pauseMenuScreen = new PauseMenuScreen(_server, isPaused, playerName);
            pauseMenuScreen.PlayerDroppedOut += OnPlayerDroppedOut;
            ScreenManager.AddScreen(pauseMenuScreen, (PlayerIndex)gameWorld.ControllerIndex);
        }

        private void OnPlayerDroppedOut(object sender, int controllerIndex)
        {
            GameWorld gameWorld = _worldManager?.FirstOrDefault(w => w.ControllerIndex == controllerIndex);
            if (gameWorld == null)
            {
                return;
            }
            if (_worldManager.Count <= 1)
            {
                ReturnToMainMenu();
                return;
            }
            _worldManager.RemoveWorld(gameWorld);
        }

        private void OnDisconnected(object sender, DisconnectEventArgs e)
        {
            if (_hasDisconnected)
            {
                return;
            }
            _hasDisconnected = true;
            Logger.Instance.Info("Left the game: " + e.Message);

            MessageBoxScreen messageBox = MessageBoxScreen.CreateOk(e.Message);
            messageBox.Closed += (o, args) => ReturnToMainMenu();
            ScreenManager.AddScreen(messageBox, ControllingPlayer);
        }

        private void ReturnToMainMenu()
        {
            SongManager.Instance.Stop();
            LoadingScreen.Load(ScreenManager, false, null, new BackgroundScreen(), new MainMenuScreen());
        }

        public override void Draw(GameTime gameTime)
        {
            _worldManager?.Draw();
        }
    }
}
