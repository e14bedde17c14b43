using System;
using FinalDays.Client;
using FinalDays.Client.Models.Screens;
using FinalDays.Client.Services.ScreenManagement;
using Microsoft.Xna.Framework;
using Xunit;

namespace FinalDays.Tests.Client
{
    /// <summary>
    /// The screen stack on a Game whose graphics device is never created (no display here): AddScreen then
    /// neither lays out nor loads content, and Update runs the transitions. Menu screens stand as plain screens.
    /// </summary>
    [Collection(Maps.WorkingFolderCollection.Name)]
    public sealed class ScreenManagerTests : IDisposable
    {
        private readonly Game _game;
        private readonly ScreenManager _manager;

        public ScreenManagerTests()
        {
            ClientTestEnvironment.Ensure();
            _game = new Game();
            var graphics = new GraphicsDeviceManager(_game);
            _manager = new ScreenManager(_game, graphics, null);
        }

        public void Dispose()
        {
            _game.Dispose();
        }

        private void Frame(double seconds)
        {
            _manager.Update(new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(seconds)));
        }

        [Fact]
        public void TheTopScreenCoversTheOneBelow_AndAnExitingScreenTransitionsOffBeforeItLeaves()
        {
            var below = new ParentalControlsMenuScreen();
            var top = new ParentalControlsMenuScreen();
            _manager.AddScreen(below);
            _manager.AddScreen(top, PlayerIndex.Two);

            Frame(0.6);

            Assert.Equal(new GameScreen[] { below, top }, _manager.GetScreens());
            Assert.Equal(PlayerIndex.Two, top.ControllingPlayer);
            Assert.Equal(ScreenState.Active, top.ScreenState);
            Assert.Equal(ScreenState.Hidden, below.ScreenState);

            top.ExitScreen();
            Frame(0.3);

            Assert.Equal(ScreenState.TransitionOff, top.ScreenState);
            Assert.Equal(new GameScreen[] { below, top }, _manager.GetScreens());
            Assert.Equal(ScreenState.TransitionOn, below.ScreenState);

            Frame(0.3);

            Assert.Equal(new GameScreen[] { below }, _manager.GetScreens());
        }

        [Fact]
        public void LoadingScreen_WaitsForTheOthersToLeave_ThenPutsItsScreensInTheirPlace()
        {
            var menu = new ParentalControlsMenuScreen();
            var next = new ParentalControlsMenuScreen();
            _manager.AddScreen(menu);

            LoadingScreen.Load(_manager, false, PlayerIndex.One, next);

            Assert.True(menu.IsExiting);
            GameScreen loading = _manager.GetScreens()[1];
            Assert.IsType<LoadingScreen>(loading);

            Frame(0.6);
            Assert.Equal(new[] { loading }, _manager.GetScreens());

            // ScreenManager.Draw draws each visible screen: the loading screen sees it is alone and active.
            loading.Draw(new GameTime());
            Frame(0.016);

            Assert.Equal(new GameScreen[] { next }, _manager.GetScreens());
            Assert.Equal(PlayerIndex.One, next.ControllingPlayer);
        }

        [Fact]
        public void AZeroTransitionScreenLeavesAtOnce()
        {
            LoadingScreen.Load(_manager, false, null);
            GameScreen first = _manager.GetScreens()[0];

            LoadingScreen.Load(_manager, false, null);

            Assert.DoesNotContain(first, _manager.GetScreens());
            Assert.Single(_manager.GetScreens());
        }
    }
}
