using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics
{
    public static class ScreenCapture
    {
        /// <summary>
        /// Saves the screenshot.
        /// </summary>
        /// <param name="game">The game.</param>
        /// <param name="filename">The filename.</param>
        public static void SaveScreenshot(Game game, string filename)
        {
            // The screen is read back from the graphics device (portable; the Windows build copied it from the desktop).
            var graphicsDevice = game.GraphicsDevice;
            int width = graphicsDevice.PresentationParameters.BackBufferWidth;
            int height = graphicsDevice.PresentationParameters.BackBufferHeight;
            // One Color per back-buffer pixel, so the array length matches the buffer that
            // GetBackBufferData fills.
            var data = new Color[width * height];
            graphicsDevice.GetBackBufferData(data);

            // The pixels go through a texture because SaveAsPng is a Texture2D method. File.Create
            // overwrites any existing file of that name.
            using (var texture = new Texture2D(graphicsDevice, width, height))
            using (var stream = System.IO.File.Create(filename))
            {
                texture.SetData(data);
                texture.SaveAsPng(stream, width, height);
            }
        }
    }
}
