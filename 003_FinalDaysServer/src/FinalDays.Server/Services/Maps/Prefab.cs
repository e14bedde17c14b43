using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using FinalDays.Common.Models;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Common.Services.FileAuthentication;
using TiledSharp;

namespace FinalDays.Server.Services.Maps
{
    /// <summary>
    /// Pre-fabricated map areas.
    /// </summary>
    class Prefab
    {
        /// <summary>
        /// Gets the name of the Prefab.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Gets the width of the whole Prefab in tiles.
        /// </summary>
        public int Width { get; }

        /// <summary>
        /// Gets the height of the whole Prefab in tiles.
        /// </summary>
        public int Height { get; }

        /// <summary>
        /// Gets the width of the Prefab in cells (3x3 tile blocks).
        /// </summary>
        public int CellWidth { get; }

        /// <summary>
        /// Gets the height of the Prefab in cells (3x3 tile blocks).
        /// </summary>
        public int CellHeight { get; }
        
        /// <summary>
        /// Gets the tiles who who form this Prefab.
        /// </summary>
        public TileData[] Tiles { get; }

        public IDictionary<MapPlaceholderType, IList<Vector2>> Placeholders { get; }

        /// <summary>
        /// Gets the lights in this Prefab.
        /// </summary>
        public IList<LightSource> Lights { get; private set; }
        
        /// <summary>
        /// Gets the sensor details.
        /// </summary>
        public IList<SensorDetail> SensorDetails { get; }

        private Prefab(string name, int width, int height)
        {
            Name = name;
            Width = width;
            Height = height;
            if (Width < 4 || Height < 4 || Width % 3 != 1 || Height % 3 != 1) {
                throw new ArgumentException(name + " pre-fab has invalid dimensions!");
            }

            CellWidth = Width / 3;
            CellHeight = Height / 3;

            int numTiles = Height * Width;
            Tiles = new TileData[numTiles];
            Placeholders = new Dictionary<MapPlaceholderType, IList<Vector2>>();
            foreach (MapPlaceholderType type in Enum.GetValues(typeof(MapPlaceholderType)))
            {
                Placeholders[type] = new List<Vector2>();
            }
            Lights = new List<LightSource>();
            SensorDetails = new List<SensorDetail>();
        }

        public static Prefab FromFile(string assetName)
        {
            string filename = Path.Combine("Content", "Maps", "Prefabs", assetName + ".tmx");
            Logger.Instance.Debug("Load prefab from file: " + filename);
            if (!File.Exists(filename)) {
                throw new ContentLoadException("Prefab file '" + filename + "' is missing!");
            }

            if (!FileAuthenticator.IsMapAuthentic("Prefabs\\" + assetName + ".tmx")) {
                throw new ContentLoadException("Prefab '" + assetName + "' is not authentic!");
            }

            TmxMap map = new TmxMap(filename);
            Prefab prefab = new Prefab(assetName, map.Width, map.Height);
            
            TmxLayer layer0 = map.Layers[0];
            TmxLayer layer1 = map.Layers.Contains("Upper")   ? map.Layers["Upper"]   : null;
            TmxLayer placeholders = map.Layers["Special"];

            for (int y = 0; y < prefab.Height; y++)
            {
                for (int x = 0; x < prefab.Width; x++)
                {
                    int index = y * prefab.Width + x;
                    var id = TmxHelper.GetTileId(layer0, index, 1);
                    var upperId = TmxHelper.GetTileId(layer1, index, 513);
                    prefab.Tiles[index] = new TileData(id, upperId, false);
                    // Check for placeholder markers
                    MapPlaceholderType placeholderType = (MapPlaceholderType)placeholders.Tiles[index].Gid;
                    if (prefab.Placeholders.ContainsKey(placeholderType))
                    {
                        prefab.Placeholders[placeholderType].Add(new Vector2(x, y));
                    }
                }
            }

            if (map.ObjectGroups.Contains("Lighting"))
            {
                prefab.Lights = TmxHelper.GetLightsFromTmxMap(map).ToList();
            }
            if (map.ObjectGroups.Contains("Sensors"))
            {
                foreach (var sensor in map.ObjectGroups["Sensors"].Objects)
                {
                    prefab.SensorDetails.Add(new SensorDetail(sensor, map));
                }
            }
            return prefab;
        }

        /// <summary>
        /// Gets the MapTile data for the Prefab at the (tile) position given.
        /// </summary>
        public TileData GetTile(Point position)
        {
            int index = position.Y * Width + position.X;
            return Tiles[index];
        }
    }
}
