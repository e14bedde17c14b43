using System.Drawing;
using Microsoft.Xna.Framework;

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
            var clientBounds = game.Window.ClientBounds;

            using (var bitmap = new Bitmap(clientBounds.Width, clientBounds.Height))
            {
                using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
                {
                    graphics.CopyFromScreen(
                        new System.Drawing.Point(clientBounds.Left, clientBounds.Top),
                        System.Drawing.Point.Empty,
                        new Size(clientBounds.Width, clientBounds.Height)
                        );
                }

                bitmap.Save(
                    filename,
                    System.Drawing.Imaging.ImageFormat.Png
                    );
            }
        }
    }
}
