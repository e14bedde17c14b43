using System;
using System.Collections.Generic;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models;
using FinalDays.Common.Services.Map;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps.Generation
{
    /// <summary>
    /// Base of the map generators. A map is laid out on a grid of cells (3x3 tiles each): every cell has a floor tile
    /// and a used state, and walls run along the cell edges between the (CellWidth + 1) x (CellHeight + 1) wall points.
    /// </summary>
    internal abstract class MapGenerator
    {
        private const byte CellFree = 0;
        private const byte CellUsed = 1;
        private const byte CellHeld = 2;

        private static readonly FloorTheme[] FloorThemes =
        {
            FloorTheme.Metal, FloorTheme.Construction, FloorTheme.Lab, FloorTheme.Living, FloorTheme.Park,
            FloorTheme.Asphalt, FloorTheme.Concrete
        };

        private readonly List<LightSource> _lights = new List<LightSource>();
        private MapGenerationOptions _options;

        public Random Random { get; private set; }
        public PrefabPlacer PrefabPlacer { get; }
        public FloorTheme FloorTheme { get; private set; }

        public int CellWidth { get; private set; }
        public int CellHeight { get; private set; }

        /// <summary>
        /// Floor tile of each cell (0 leaves the cell to be filled with the hall floor).
        /// </summary>
        public byte[] Floors { get; private set; }

        /// <summary>
        /// State of each cell: 0 is free, anything else is taken (used by a room or corridor, or held for a corridor).
        /// </summary>
        public byte[] UsedCells { get; private set; }

        public WallFlags[] Walls { get; private set; }

        /// <summary>
        /// Id of the wall that uses each wall point (0 is unused).
        /// </summary>
        public int[] UsedWallPoints { get; private set; }

        public int CurrentWallPointId { get; set; }

        public List<Room> Rooms { get; }
        public List<PrefabPlacement> PrefabPlacements { get; }
        public IDictionary<MapPlaceholderType, IList<Vector2>> Placeholders { get; }
        public IEnumerable<LightSource> Lights => _lights;

        public IList<int> AvailableWallPoints => GetAvailableWallPoints(new Rectangle(0, 0, CellWidth + 1, CellHeight + 1));

        protected MapGenerator()
        {
            PrefabPlacer = new PrefabPlacer(this);
            Rooms = new List<Room>();
            PrefabPlacements = new List<PrefabPlacement>();
            Placeholders = new Dictionary<MapPlaceholderType, IList<Vector2>>();
            foreach (MapPlaceholderType type in EnumExtensions.GetValues<MapPlaceholderType>())
            {
                Placeholders[type] = new List<Vector2>();
            }
        }

        /// <summary>
        /// Generates the map the options describe; the same options (and seed) always give the same map.
        /// </summary>
        public static MapDetail Generate(MapGenerationOptions options)
        {
            MapGenerator mapGenerator;
            if (options is EscapeMapGenerationOptions)
            {
                mapGenerator = new EscapeMapGenerator();
            }
            else if (options is EradicationMapGenerationOptions)
            {
                mapGenerator = new EradicationMapGenerator();
            }
            else
            {
                throw new ArgumentException("No map generator for " + options.GetType().Name);
            }

            mapGenerator._options = options;
            mapGenerator.Random = new Random(options.Seed);
            mapGenerator.FloorTheme = options.FloorTheme ?? FloorThemes[mapGenerator.Random.Next(FloorThemes.Length)];
            mapGenerator.PerformGeneration(options);

            return new GeneratedMapRenderer(mapGenerator).CreateMap(options);
        }

        public static FloorTheme GetFloorTheme(int seed)
        {
            return FloorThemes[new Random(seed).Next(FloorThemes.Length)];
        }

        protected abstract void PerformGeneration(MapGenerationOptions options);

        /// <summary>
        /// Clears the rooms, prefabs, placeholders and lights of a previous attempt.
        /// </summary>
        public void Initialise()
        {
            Rooms.Clear();
            PrefabPlacements.Clear();
            foreach (IList<Vector2> positions in Placeholders.Values)
            {
                positions.Clear();
            }
            _lights.Clear();
        }

        /// <summary>
        /// Sets the size of the map in cells, with every cell free and unwalled.
        /// </summary>
        public void InitialiseSize(int cellWidth, int cellHeight)
        {
            CellWidth = cellWidth;
            CellHeight = cellHeight;
            Floors = new byte[cellWidth * cellHeight];
            UsedCells = new byte[cellWidth * cellHeight];
            Walls = new WallFlags[(cellWidth + 1) * (cellHeight + 1)];
            UsedWallPoints = new int[(cellWidth + 1) * (cellHeight + 1)];
            CurrentWallPointId = 1;
        }

        #region Cells

        public int GetCellIndex(int x, int y)
        {
            return y * CellWidth + x;
        }

        public void UseCell(int x, int y)
        {
            UsedCells[GetCellIndex(x, y)] = CellUsed;
        }

        public void UseCells(Rectangle cellArea)
        {
            for (int y = cellArea.Top; y < cellArea.Bottom; y++)
            {
                for (int x = cellArea.Left; x < cellArea.Right; x++)
                {
                    UseCell(x, y);
                }
            }
        }

        public bool IsCellUsed(int x, int y)
        {
            return UsedCells[GetCellIndex(x, y)] != CellFree;
        }

        /// <summary>
        /// Reserves a free cell (for a corridor that is yet to be made) until <see cref="ReleaseHeldCells"/>.
        /// </summary>
        public void HoldCell(int x, int y)
        {
            int index = GetCellIndex(x, y);
            if (UsedCells[index] == CellFree)
            {
                UsedCells[index] = CellHeld;
            }
        }

        public void ReleaseHeldCells()
        {
            for (int i = 0; i < UsedCells.Length; i++)
            {
                if (UsedCells[i] == CellHeld)
                {
                    UsedCells[i] = CellFree;
                }
            }
        }

        #endregion Cells

        #region Walls

        public int GetWallIndex(int x, int y)
        {
            return y * (CellWidth + 1) + x;
        }

        public void AddWall(int x, int y, WallFlags wallFlags)
        {
            AddWall(GetWallIndex(x, y), wallFlags);
        }

        public void AddWall(int index, WallFlags wallFlags)
        {
            Walls[index] |= wallFlags;
        }

        public void RemoveWall(int x, int y, WallFlags wallFlags)
        {
            Walls[GetWallIndex(x, y)] &= ~wallFlags;
        }

        public void UseWallPoint(int index)
        {
            UsedWallPoints[index] = CurrentWallPointId;
        }

        public void UseWallPoint(int x, int y)
        {
            UseWallPoint(GetWallIndex(x, y));
        }

        public void UseWallPoints(Rectangle wallPointArea)
        {
            for (int y = wallPointArea.Top; y < wallPointArea.Bottom; y++)
            {
                for (int x = wallPointArea.Left; x < wallPointArea.Right; x++)
                {
                    UseWallPoint(x, y);
                }
            }
        }

        public bool IsWallPointUsed(int index)
        {
            return UsedWallPoints[index] != 0;
        }

        public IList<int> GetAvailableWallPoints(Rectangle wallPointArea)
        {
            var availableWallPoints = new List<int>();
            for (int y = wallPointArea.Top; y < wallPointArea.Bottom; y++)
            {
                for (int x = wallPointArea.Left; x < wallPointArea.Right; x++)
                {
                    int index = GetWallIndex(x, y);
                    if (!IsWallPointUsed(index))
                    {
                        availableWallPoints.Add(index);
                    }
                }
            }
            return availableWallPoints;
        }

        /// <summary>
        /// Gets whether every wall point in the area lies on the map and is unused.
        /// </summary>
        public bool IsWallAreaFree(Rectangle wallPointArea)
        {
            if (wallPointArea.Left < 0 || wallPointArea.Top < 0 || wallPointArea.Right > CellWidth + 1 || wallPointArea.Bottom > CellHeight + 1)
            {
                return false;
            }

            for (int y = wallPointArea.Top; y < wallPointArea.Bottom; y++)
            {
                for (int x = wallPointArea.Left; x < wallPointArea.Right; x++)
                {
                    if (IsWallPointUsed(GetWallIndex(x, y)))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        #endregion Walls

        #region Lights

        public void AddLight(Vector2 position, float radius, Color color, LightingEffect effect)
        {
            _lights.Add(new LightSource(position, radius, color, effect, Random));
        }

        public void AddRandomLight(Vector2 position, float radius)
        {
            AddRandomLight(position, radius, LightSource.DefaultLightColor);
        }

        /// <summary>
        /// Adds a light that is there by the options' lighting chance, and that may flicker.
        /// </summary>
        public void AddRandomLight(Vector2 position, float radius, Color color)
        {
            if (Random.NextDouble() >= _options.LightingChance)
            {
                return;
            }

            AddLight(position, radius, color, LightingEffect.RandomFlicker);
        }

        #endregion Lights
    }
}
