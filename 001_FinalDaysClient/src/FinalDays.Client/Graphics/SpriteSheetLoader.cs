using System;
using System.Globalization;
using System.IO;
using FinalDays.Client.Extensions.XnaFramework;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics
{
    /// <summary>
    ///     Loads a sprite sheet: an image plus a text file beside it with one sprite a line,
    ///     "name;rotated;x;y;width;height;sourceWidth;sourceHeight;pivotX;pivotY" ('#' starts a comment line).
    /// </summary>
    public static class SpriteSheetLoader
    {
        public static SpriteSheet LoadSpriteSheet(ContentManager contentManager, string assetName)
        {
            var texture = contentManager.LoadRaw<Texture2D>(assetName);
            var spriteSheet = new SpriteSheet();

            string dataFile = ContentManagerExtensions.FindFile(contentManager, assetName, new[] { ".txt" });
            foreach (string line in File.ReadAllLines(dataFile))
            {
                if (string.IsNullOrWhiteSpace(line) || line.StartsWith("#", StringComparison.Ordinal))
                {
                    continue;
                }

                string[] cells = line.Split(';');
                if (cells[1] != "0")
                {
                    throw new ContentLoadException("Rotated sprites are not supported: " + line);
                }
                var sourceRect = new Rectangle(ParseInt(cells[2]), ParseInt(cells[3]), ParseInt(cells[4]), ParseInt(cells[5]));
                var size = new Vector2(ParseFloat(cells[6]), ParseFloat(cells[7]));
                var pivot = new Vector2(ParseFloat(cells[8]), ParseFloat(cells[9]));
                spriteSheet.Add(cells[0], new SpriteFrame(texture, sourceRect, size, pivot));
            }

            return spriteSheet;
        }

        private static int ParseInt(string text)
        {
            return int.Parse(text, CultureInfo.InvariantCulture);
        }

        private static float ParseFloat(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
