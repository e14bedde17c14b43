using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.Input
{
    /// <summary>
    /// Keeps the game window in step with the graphics device settings: a fullscreen game runs in a borderless
    /// window covering its display (the device never switches the display mode).
    /// </summary>
    public class WindowManager
    {
        private readonly Game _game;
        private readonly GraphicsDeviceManager _graphicsDeviceManager;

        public WindowManager(Game game, GraphicsDeviceManager graphicsDeviceManager)
        {
            _game = game;
            _graphicsDeviceManager = graphicsDeviceManager;
        }

        /// <summary>
        /// Applies the current fullscreen setting to the window; called after fullscreen or resolution changes.
        /// </summary>
        public void Refresh()
        {
            _game.Window.IsBorderless = _graphicsDeviceManager.IsFullScreen;
        }
    }
}
