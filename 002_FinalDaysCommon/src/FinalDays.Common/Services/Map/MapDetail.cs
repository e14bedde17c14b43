/*
 * Holds a loaded tile map: a row-major tile grid, placeholder cells grouped by type, lighting,
 * sensors, objects and map properties. FromFile reads a Tiled .tmx file from the official or
 * custom content folder. It checks official maps for authenticity and custom maps for shape, then
 * fills the grid cell by cell from the terrain, optional upper and special layers before copying
 * the object groups. The tile accessors all use the same y * Width + x index. ComputeHash turns
 * most of the loaded content into text and hashes it with SHA-256.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models;
using FinalDays.Common.Services.FileAuthentication;
using FinalDays.Common.Services.Logging;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using TiledSharp;

namespace FinalDays.Common.Services.Map
{
    public class MapDetail
    {
        public string Name { get; set; }
        public int Width { get; }
        public int Height { get; }
        public TileData[] Tiles { get; }
        /// <summary>
        /// The constructor creates an empty list for every MapPlaceholderType value, so lookups by
        /// any defined type find a list even when the map has none.
        /// </summary>
        public Dictionary<MapPlaceholderType, List<Vector2>> Placeholders { get; }
        public bool HasFogOfWar { get; set; }
        public float AmbientLightLevel { get; set; }
        public List<LightSource> Lights { get; private set; }
        public List<SensorDetail> Sensors { get; }
        public List<ObjectDetail> Objects { get; }
        public IReadOnlyDictionary<string, string> Properties { get; private set; }

        public MapDetail(string name, int width, int height)
        {
            Name = name;
            Width = width;
            Height = height;
            // Tiles are stored one row after another: with width 3 and height 2 there are 6 slots,
            // and cell (2,1) is at 1 * 3 + 2 = 5.
            var size = Height * Width;
            Tiles = new TileData[size];
            Placeholders = new Dictionary<MapPlaceholderType, List<Vector2>>();
            foreach (var placeholderType in EnumExtensions.GetValues<MapPlaceholderType>())
            {
                Placeholders[placeholderType] = new List<Vector2>();
            }
            // This default stays in place unless the file has a lighting object group.
            AmbientLightLevel = 0.5f;
            Lights = new List<LightSource>();
            Sensors = new List<SensorDetail>();
            Objects = new List<ObjectDetail>();
            Properties = new Dictionary<string, string>();
        }

        /// <summary>
        /// Copies references only. The tile array, lists and dictionaries stay shared, so SetTile
        /// on a clone also changes the source. Name, HasFogOfWar and AmbientLightLevel can be set
        /// separately, and giving the clone new Lights or Properties does not affect the source.
        /// </summary>
        private MapDetail(MapDetail mapDetail)
        {
            Name = mapDetail.Name;
            Width = mapDetail.Width;
            Height = mapDetail.Height;
            Tiles = mapDetail.Tiles;
            Placeholders = mapDetail.Placeholders;
            HasFogOfWar = mapDetail.HasFogOfWar;
            AmbientLightLevel = mapDetail.AmbientLightLevel;
            Lights = mapDetail.Lights;
            Sensors = mapDetail.Sensors;
            Objects = mapDetail.Objects;
            Properties = mapDetail.Properties;
        }

        public static MapDetail FromFile(string assetName, bool isOfficial)
        {
            // For example, asset "X" as a custom map resolves to Content/Maps-Custom/X.tmx.
            var filename = Path.Combine("Content", isOfficial ? "Maps" : "Maps-Custom", assetName + ".tmx");

            Logger.Instance.Debug($"Load {(isOfficial ? "official" : "custom")} map from file: {filename}");

            if (!File.Exists(filename))
                throw new ContentLoadException($"Map file '{filename}' is missing!");

            // Only official maps go through the authenticity check; custom maps get the shape
            // checks below instead.
            if (isOfficial && !FileAuthenticator.IsMapAuthentic(assetName + ".tmx"))
                throw new ContentLoadException($"Map '{assetName}' is not authentic!");

            TmxMap tmxMap;
            try
            {
                tmxMap = new TmxMap(filename);
            }
            catch (Exception ex)
            {
                // Parse errors in custom maps are wrapped in a ContentLoadException that names the
                // file; for official maps the original exception is rethrown unchanged.
                if (!isOfficial)
                    throw new ContentLoadException($"Error reading map file '{filename}'!", ex);
                throw;
            }

            // Official maps skip these checks. A custom map must be orthogonal, between 1 and 255
            // cells on each side, and have at least two layers, one of them the special layer.
            if (!isOfficial)
            {
                if (tmxMap.Orientation != OrientationType.Orthogonal)
                    throw new ContentLoadException("Invalid orientation type! Only orthogonal is supported.");

                if (tmxMap.Width <= 0 || tmxMap.Height <= 0)
                    throw new ContentLoadException("Invalid map dimensions!");

                if (tmxMap.Width > 255 || tmxMap.Height > 255)
                    throw new ContentLoadException("Map is too large! Max is 255x255.");

                if (tmxMap.Layers.Count < 2 || !tmxMap.Layers.Contains(TmxHelper.SpecialLayerId))
                    throw new ContentLoadException("Map is missing required layers! At least 'Terrain' and 'Special' must be present.");
            }

            var mapDetail = new MapDetail(assetName, tmxMap.Width, tmxMap.Height);

            // The terrain layer is taken by position, not by name: whatever layer comes first is
            // read as terrain.
            var tileLayer = tmxMap.Layers[0];
            // The upper layer is optional, and null is passed on to GetTileId when it is absent.
            var upperLayer = tmxMap.Layers.Contains(TmxHelper.UpperLayerId) ? tmxMap.Layers[TmxHelper.UpperLayerId] : null;
            var specialLayer = tmxMap.Layers[TmxHelper.SpecialLayerId];

            for (var y = 0; y < mapDetail.Height; y++)
            {
                for (var x = 0; x < mapDetail.Width; x++)
                {
                    var index = y * mapDetail.Width + x;
                    // Each layer is read at the same flat index, with its own value passed as
                    // GetTileId's third argument.
                    mapDetail.Tiles[index] = new TileData(TmxHelper.GetTileId(tileLayer, index, 1), TmxHelper.GetTileId(upperLayer, index, 513));

                    // The special layer's tile gid is cast directly to a placeholder type. Gids
                    // that do not match a defined enum value are not keys in the dictionary, so
                    // they are ignored.
                    var placeholderType = (MapPlaceholderType)specialLayer.Tiles[index].Gid;
                    if (mapDetail.Placeholders.ContainsKey(placeholderType))
                        mapDetail.Placeholders[placeholderType].Add(new Vector2(x, y));
                }
            }

            mapDetail.Properties = tmxMap.Properties;

            if (tmxMap.ObjectGroups.Contains(TmxHelper.LightingLayerId))
            {
                // The ambient level comes from the red channel of the background colour only: R =
                // 128 gives about 0.502.
                mapDetail.AmbientLightLevel = tmxMap.BackgroundColor.R / 255f;
                // This replaces the Lights list instead of appending to it, and passes the shared
                // random source to the light reader.
                mapDetail.Lights = TmxHelper.GetLightsFromTmxMap(tmxMap, MyRandom.Instance).ToList();
            }

            if (tmxMap.ObjectGroups.Contains(TmxHelper.SensorsLayerId))
            {
                foreach (var tmxSensor in tmxMap.ObjectGroups[TmxHelper.SensorsLayerId].Objects)
                {
                    mapDetail.Sensors.Add(new SensorDetail(tmxSensor, tmxMap));
                }
            }

            if (tmxMap.ObjectGroups.Contains(TmxHelper.ObjectsLayerId))
            {
                foreach (var tmxObject in tmxMap.ObjectGroups[TmxHelper.ObjectsLayerId].Objects)
                {
                    ObjectDetail objectDetail;
                    // Objects that TryCreate rejects are skipped without any error.
                    if (ObjectDetail.TryCreate(tmxObject, tmxMap, out objectDetail))
                        mapDetail.Objects.Add(objectDetail);
                }
            }

            return mapDetail;
        }

        public TileData GetTile(Point position)
        {
            return GetTile(position.X, position.Y);
        }

        public TileData GetTile(int x, int y)
        {
            var index = GetTileIndex(x, y);
            return Tiles[index];
        }

        public void SetTile(int x, int y, TileData tile)
        {
            var index = GetTileIndex(x, y);
            Tiles[index] = tile;
        }

        public void ChangeUpperTile(Point position, byte upperId)
        {
            ChangeUpperTile(position.X, position.Y, upperId);
        }

        public void ChangeUpperTile(int x, int y, byte upperId)
        {
            var index = GetTileIndex(x, y);
            var tileData = Tiles[index];
            Tiles[index] = new TileData(tileData.Id, upperId);
        }

        private int GetTileIndex(int x, int y)
        {
            // No bounds check is done here. An x at or beyond Width lands in the next row, and an
            // index outside the array throws from the array access.
            return y * Width + x;
        }

        /// <summary>
        /// The hash covers tile and upper ids, non-empty placeholder lists, properties, ambient
        /// level, lights, sensors and objects. Name, Width, Height and HasFogOfWar are left out.
        /// Numbers are written with invariant formatting, and the result depends on the order in
        /// which each collection is enumerated.
        /// </summary>
        public byte[] ComputeHash()
        {
            using (var stream = new MemoryStream())
            using (var writer = new StreamWriter(stream))
            {
                writer.Write("Tiles=");
                writer.WriteLine(string.Join(",", Tiles.Select(t => t.Id)));
                writer.Write("UpperTiles=");
                writer.WriteLine(string.Join(",", Tiles.Select(t => t.UpperId)));
                foreach (var kvp in Placeholders)
                {
                    if (!kvp.Value.IsEmpty())
                    {
                        writer.Write($"Placeholders/{kvp.Key}=");
                        writer.WriteLine(string.Join(",", kvp.Value.Select(p => p.ToInvariantString())));
                    }
                }
                foreach (var kvp in Properties)
                {
                    writer.WriteLine("Property/" + kvp.Key + "=" + kvp.Value);
                }
                writer.WriteLine("AmbientLightLevel=" + AmbientLightLevel.ToInvariantString());
                foreach (var light in Lights)
                {
                    writer.WriteLine($"Light: {light.Position.ToInvariantString()}, {light.Radius.ToInvariantString()}, {light.Color}, {light.Effect}");
                }
                foreach (var sensor in Sensors)
                {
                    writer.WriteLine("Sensor: " + sensor.Position.ToInvariantString() + ", " + sensor.Size.ToInvariantString());
                }
                foreach (var obj in Objects)
                {
                    writer.WriteLine($"Object: {obj.Type}, {obj.Position.ToInvariantString()}, {obj.Rotation.ToInvariantString()}");
                }
                // The writer buffers text, so it must be flushed before the stream is rewound and
                // read; otherwise part of the content would be missing from the hash.
                writer.Flush();

                // Rewinding is needed because ComputeHash reads from the current position, which
                // is at the end after writing.
                stream.Position = 0;

                using (var cryptoProvider = new SHA256CryptoServiceProvider())
                {
                    return cryptoProvider.ComputeHash(stream);
                }
            }
        }

        /// <summary>
        /// See the private copy constructor: the grid and the collections are shared with this
        /// instance.
        /// </summary>
        public MapDetail ShallowClone()
        {
            return new MapDetail(this);
        }
    }
}
