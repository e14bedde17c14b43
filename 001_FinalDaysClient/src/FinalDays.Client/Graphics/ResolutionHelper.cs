/*
 * Builds the resolutions offered for soft full screen. The native display mode comes first.
 * Smaller sizes follow, made by dividing the native width and height by a rising scale, and the
 * list stops at the first size below the game's minimum screen size. A fixed table of common 4:3
 * and 16:9 modes is also exposed.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics
{
    public static class ResolutionHelper
    {
        /// <summary>
        /// Grouped by aspect ratio and ordered by increasing size within each group;
        /// GetSoftFullScreenResolutions does not use this table.
        /// </summary>
        public static readonly ResolutionOption[] StandardModes =
        {
            // 4:3
            new ResolutionOption(480, 360),   //  0.188
            new ResolutionOption(640, 480),   //  0.25
            new ResolutionOption(720, 540),   //  0.281
            new ResolutionOption(800, 600),   //  0.3125
            new ResolutionOption(960, 720),   //  0.375
            new ResolutionOption(1024, 768),  //  0.4
            new ResolutionOption(1200, 900),  //  0.469
            new ResolutionOption(1440, 1080), //  0.563
            new ResolutionOption(1920, 1440), //  0.75
            new ResolutionOption(2880, 2160), // 1.125

            // 16:9
            new ResolutionOption(640, 360),   // 0.25
            new ResolutionOption(854, 480),   // 0.333
            new ResolutionOption(960, 540),   // 0.375
            new ResolutionOption(1066, 600),  // 0.417
            new ResolutionOption(1280, 720),  // 0.5
            new ResolutionOption(1366, 768),  // 0.534
            new ResolutionOption(1600, 900),  // 0.625
            new ResolutionOption(1920, 1080), // 0.75
            new ResolutionOption(2560, 1440), // 1
            new ResolutionOption(3840, 2160), // 1.5
            };
        
        // Scales to add to the native resolution
        private static readonly float[] InitialScales = { 17f / 16f, 9f / 8f, 6f / 5f, 5f / 4f, 4f / 3f, 3f / 2f, 5f / 3f, 2f / 1f, 5f / 2f };

        /// <summary>
        /// Gets the soft full screen resolutions.
        /// </summary>
        /// <param name="currentDisplayMode">The current display mode.</param>
        public static List<ResolutionOption> GetSoftFullScreenResolutions(DisplayMode currentDisplayMode)
        {
            // Start with the native screen size.
            var displayModes = new List<ResolutionOption> { new ResolutionOption(currentDisplayMode) };
            // Fractional divisors come first so sizes just below native appear. The first divisor
            // whose size is too small ends the list early, and no whole-number divisors are tried.
            foreach (var scale in InitialScales)
            {
                if (!AddDisplayMode(displayModes, currentDisplayMode, scale))
                {
                    return displayModes;
                }
            }
            // Divisor 2 is already covered by 2/1, so whole divisors start at 3 and rise until a
            // size fails the minimum; e.g. a 1920x1080 display tries 640x360 at 3, then 480x270 at
            // 4.
            var scaleCounter = 3;
            while (AddDisplayMode(displayModes, currentDisplayMode, scaleCounter++)) { }

            return displayModes;
        }

        private static bool AddDisplayMode(List<ResolutionOption> displayModes, DisplayMode currentDisplayMode, float scale)
        {
            // Convert.ToInt32 rounds to the nearest integer; e.g. 1920 / (17/16) = 1807.06 becomes
            // 1807 and 1080 / (17/16) = 1016.47 becomes 1016.
            var width = System.Convert.ToInt32(currentDisplayMode.Width / scale);
            var height = System.Convert.ToInt32(currentDisplayMode.Height / scale);

            if (width < GameOptions.MinScreenWidth || height < GameOptions.MinScreenHeight) // user interface is too small
            {
                return false;
            }

            displayModes.Add(new ResolutionOption(width, height, scale));

            return true;
        }
    }
}
