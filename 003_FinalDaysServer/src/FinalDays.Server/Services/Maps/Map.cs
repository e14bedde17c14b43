/*
 * Holds one loaded level as a flat row-major tile array, along with its placeholders, lights,
 * sensors, string properties and map-linked objects. The public constructor builds every tile
 * through a TileFactory from a MapDetail and counts open and wall tiles. It then takes over the
 * detail's placeholder dictionary, properties and lights, wraps each sensor detail in a MapSensor,
 * and hands each object detail to the object factory. Lookups by Vector2 round to the nearest tile
 * by adding 0.5 before truncating, while integer lookups index directly with y * Width + x.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FinalDays.Server.Models.MapTiles;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Map;
using FinalDays.Common.Services.Logging;
using FinalDays.Server.Models;

namespace FinalDays.Server.Services.Maps
{
    class Map : IMap
    {
        /// <summary>
        /// Backing list for LinkedObjects; DestroyRemovedMapObjects prunes entries once their
        /// IsRemoved flag is set.
        /// </summary>
        private readonly List<GameObject> _linkedObjects;

        /// <summary>
        /// Gets the width of this Map (in tiles)
        /// </summary>
        public int Width { get; }

        /// <summary>
        /// Gets the height of this Map (in tiles)
        /// </summary>
        public int Height { get; }

        /// <summary>
        /// The tiles that make up this Map
        /// </summary>
        public MapTile[] Tiles { get; }

        public Dictionary<MapPlaceholderType, List<Vector2>> Placeholders { get; }
        public bool HasFogOfWar { get; set; }
        public float AmbientLightLevel { get; set; }
        
        /// <summary>
        /// Gets the LightSources for this Map
        /// </summary>
        public IList<LightSource> Lights { get; }

        public IList<GameObject> LinkedObjects { get { return _linkedObjects; } }
        
        /// <summary>
        /// Gets the MapSensors for this Map
        /// </summary>
        public IList<MapSensor> Sensors { get; }

        public IReadOnlyDictionary<string, string> Properties { get; }

        /// <summary>
        /// Count of tiles that are not PhysicsTile, taken once during construction; it is get-only,
        /// so later tile replacements do not change it.
        /// </summary>
        public int OpenArea { get; }

        /// <summary>
        /// Sizes the tile array and fills in defaults. The public constructor then overwrites
        /// Placeholders, AmbientLightLevel and Lights from the MapDetail, so only the Sensors and
        /// linked-object lists made here are kept.
        /// </summary>
        private Map(int width, int height)
        {
            Width = width;
            Height = height;
            int numTiles = Height * Width;
            Tiles = new MapTile[numTiles];
            Placeholders = new Dictionary<MapPlaceholderType, List<Vector2>>();
            foreach (MapPlaceholderType type in EnumExtensions.GetValues<MapPlaceholderType>())
            {
                Placeholders[type] = new List<Vector2>();
            }
            AmbientLightLevel = 0.5f;
            Lights = new List<LightSource>();
            Sensors = new List<MapSensor>();
            _linkedObjects = new List<GameObject>();
        }

        public Map(MapDetail mapDetail, FarseerPhysics.Dynamics.World physicsWorld, TileFactory tileFactory, MapObjectFactory objectFactory) : this(mapDetail.Width, mapDetail.Height)
        {
            Logger.Instance.Debug("Creating map");
            OpenArea = 0;
            int numWalls = 0;
            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    // Row-major index: with Width 10, tile (3, 2) lands at 2 * 10 + 3 = 23.
                    int index = y * Width + x;
                    TileData data = mapDetail.Tiles[index];
                    MapTile tile = tileFactory.CreateTile(this, data.Id, x, y, data.IsIndestructible);
                    // A tile counts as open when it is not a PhysicsTile and as a wall when it is
                    // IDamageable; the debug line reports their sum as the playable area.
                    if (!(tile is PhysicsTile)) OpenArea++;
                    if (tile is IDamageable) numWalls += 1;
                    // Slot 1 of LayerTileIds carries the upper-layer id from the detail.
                    tile.LayerTileIds[1] = data.UpperId;
                    Tiles[index] = tile;
                }
            }

            Placeholders = mapDetail.Placeholders;
            int numDoors = Placeholders[MapPlaceholderType.ClosedDoor].Count + Placeholders[MapPlaceholderType.OpenDoor].Count;
            Logger.Instance.Debug($"Map areas: total={Width * Height}, playable={OpenArea + numWalls}, open={OpenArea}, walls={numWalls}, doors={numDoors}");
                
            Properties = mapDetail.Properties;
            AmbientLightLevel = mapDetail.AmbientLightLevel;
            Lights = mapDetail.Lights;
            foreach (var detail in mapDetail.Sensors)
            {
                Sensors.Add(new MapSensor(physicsWorld, detail));
            }
            foreach (var detail in mapDetail.Objects)
            {
                // The factory's result is not stored on the Map here.
                objectFactory.Create(detail);
            }
        }

        public MapTile GetTile(int x, int y)
        {
            int index = GetTileIndex(x, y);
            return Tiles[index];
        }

        public MapTile GetTile(Vector2 position)
        {
            // Adds 0.5 before the int cast, so (2.6, 3.4) maps to tile (3, 3).
            return GetTile((int)(position.X + 0.5f), (int)(position.Y + 0.5f));
        }

        /// <summary>
        /// There is no bounds check: callers must keep 0 &lt;= x &lt; Width and 0 &lt;= y &lt;
        /// Height, otherwise the index lands on another row or outside Tiles.
        /// </summary>
        public int GetTileIndex(int x, int y)
        {
            return y * Width + x;
        }

        /// <summary>
        /// Uses the same rounding as GetTile(Vector2) but clamps each axis into the map, so (-3,
        /// 40.7) on a 32x32 map gives (0, 31).
        /// </summary>
        public Point GetClampedTilePosition(Vector2 position)
        {
            return new Point(MathHelper.Clamp((int)(position.X + 0.5f), 0, Width - 1),
                             MathHelper.Clamp((int)(position.Y + 0.5f), 0, Height - 1));
        }

        public void DestroyRemovedMapObjects()
        {
            _linkedObjects.RemoveAll(o => o.IsRemoved);
        }

        public void ChangeTileId(int index, byte tileId)
        {
            Tiles[index].TileId = tileId;
        }
        
        public string GetStringProperty(string key)
        {
            // A missing key yields null, which GetInt32Property turns into its default.
            if (!Properties.TryGetValue(key, out string value)) return null;
            return value;
        }

        public int GetInt32Property(string key, int defaultValue = 0)
        {
            // int.TryParse fails on null or non-numeric text, so a missing key or "abc" yields
            // defaultValue, while "12" yields 12.
            if (!int.TryParse(GetStringProperty(key), out int value)) return defaultValue;
            return value;
        }
    }
}
