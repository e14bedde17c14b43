/*
 * Builds a map in fixed stages from PerformGeneration: a random start-area prefab is centred,
 * random rooms are added until most free wall points are taken, the map border is walled, lights
 * go on unused cells, and loose walls fill part of what is left. RoomGenerator and WallGenerator
 * both receive this instance and do the plotting for rooms and walls. Later stages read the used
 * cells and AvailableWallPoints left by earlier ones, so the call order matters.
 */
using System;
using System.Collections.Generic;
using FinalDays.Common;
using FinalDays.Common.Extensions;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps.Generation
{
    internal class EradicationMapGenerator : MapGenerator
    {
        private const int LightSpacing = 4;

        private readonly RoomGenerator _roomGenerator;
        private readonly WallGenerator _wallGenerator;

        /// <summary>
        /// Loaded once for the type by the static constructor and shared by every instance;
        /// PlacePrefabs picks one of these at random.
        /// </summary>
        private static readonly IList<Prefab> StartAreaPrefabs;

        static EradicationMapGenerator()
        {
            var startAreaPrefabNames = new [] { "start_area", "start_area_1b", "start_area_1c", "start_area_1d", "start_area_1e" };
            StartAreaPrefabs = new List<Prefab>(startAreaPrefabNames.Length);
            foreach (var name in startAreaPrefabNames)
                StartAreaPrefabs.Add(Prefab.FromFile(name));
        }

        public EradicationMapGenerator()
        {
            _roomGenerator = new RoomGenerator(this);
            _wallGenerator = new WallGenerator(this);
        }

        protected override void PerformGeneration(MapGenerationOptions options)
        {
            Initialise();
            InitialiseSize(options.CellWidth, options.CellHeight);

            PlacePrefabs();
            GenerateRandomRooms();
            SetupOutsideWalls();

            PopulateLights();
            GenerateRandomWalls();
        }

        private void PlacePrefabs()
        {
            // The start area is centred with integer division, which rounds down: a 20-cell map
            // and a 7-cell prefab give offset 6.
            var prefab = StartAreaPrefabs[Random.Next(StartAreaPrefabs.Count)];
            var orientation = (OrientationType)Random.Next(4);

            var position = new Point
            {
                X = (CellWidth - prefab.CellWidth) / 2,
                Y = (CellHeight - prefab.CellHeight) / 2
            };
            PrefabPlacer.PlacePrefab(prefab, position, orientation);
        }

        private void SetupOutsideWalls()
        {
            _roomGenerator.PlotOutsideWalls(new Rectangle(0, 0, CellWidth, CellHeight));
        }

        private void GenerateRandomRooms()
        {
            const double minimumWallAreaLeft = 0.3;
            const int maxAttempts = 100;
            // The threshold is fixed from the count before any room is made: with 1000 free
            // points, rooms stop once 300 or fewer remain.
            var availableSizeThreshold = (int)(AvailableWallPoints.Count * minimumWallAreaLeft);
            var generationCount = 0;
            // Rejected areas still use up one of the 100 attempts, so the loop ends even when no
            // free area is found.
            while (AvailableWallPoints.Count > availableSizeThreshold && generationCount++ < maxAttempts)
                GenerateRandomRoom();
        }

        private void GenerateRandomRoom()
        {
            var area = GetRandomRoomArea();
            // The wall-point region is one larger to the right and below, so it covers the room's
            // far edges as well as its cells.
            var wallArea = new Rectangle(area.Left, area.Top, area.Width + 1, area.Height + 1);

            if (!IsWallAreaFree(wallArea))
                return;

            _roomGenerator.PlotOutsideWalls(area);
            GenerateInternalWalls(wallArea);
            CreateOpenings(area);

            _roomGenerator.CreateLights(area);

            var floorTile = _roomGenerator.GetRandomFloorTile();
            _roomGenerator.FillFloor(area, floorTile);

            var room = new Room(area, floorTile)
                {
                    EnemyDensity = 0.4f,
                    CrateDensity = 0.2f
                };
            Rooms.Add(room);

            UseCells(area);
            UseWallPoints(wallArea);
        }

        private Rectangle GetRandomRoomArea()
        {
            const int maxRoomWidthPercent = 60;
            const int maxRoomWidthCells = 7;
            const int minRoomWidthCells = 2;

            const int maxRoomHeightPercent = 60;
            const int maxRoomHeightCells = 7;
            const int minRoomHeightCells = 2;

            // The limit is 60% of the map, clamped to 2..7 cells: 20 cells gives 12, clamped to 7;
            // 3 cells gives 1, raised to 2.
            var maxRoomWidth = MathHelper.Clamp((int)(CellWidth * (maxRoomWidthPercent / 100.0)), minRoomWidthCells, maxRoomWidthCells);
            var maxRoomHeight = MathHelper.Clamp((int)(CellHeight * (maxRoomHeightPercent / 100.0)), minRoomHeightCells, maxRoomHeightCells);

            var width = Random.NextInclusive(minRoomWidthCells, maxRoomWidth);
            var height =Random.NextInclusive(minRoomHeightCells, maxRoomHeight);
            // The upper bound keeps the room inside the map, since x + width never exceeds
            // CellWidth.
            var x = Random.NextInclusive(0, CellWidth - width);
            var y = Random.NextInclusive(0, CellHeight - height);

            return new Rectangle(x, y, width, height);
        }

        private void GenerateInternalWalls(Rectangle wallPointArea)
        {
            const double minimumWallAreaLeft = 0.7;

            var availableWallPoints = GetAvailableWallPoints(wallPointArea);
            var threshold = (int)(availableWallPoints.Count * minimumWallAreaLeft);

            // The points are recounted after each wall, and walls are added until 70% or less of
            // the room's starting points remain.
            while (availableWallPoints.Count > threshold)
            {
                _wallGenerator.PlotRandomWallInsideRoom(availableWallPoints);
                availableWallPoints = GetAvailableWallPoints(wallPointArea);
            }
        }

        private void CreateOpenings(Rectangle area)
        {
            const int maxOpeningSpacing = 10;

            // A side that lies on the map border is left out, since it gets no openings.
            var left = area.Left > 0;
            var right = area.Right < CellWidth;
            var top = area.Top > 0;
            var bottom = area.Bottom < CellHeight;

            var wallPointCount = 0;
            if (left)
                wallPointCount += area.Height;
            if (right)
                wallPointCount += area.Height;
            if (top)
                wallPointCount += area.Width;
            if (bottom)
                wallPointCount += area.Width;

            // Perimeter segments are numbered clockwise from the top-left: top left to right,
            // right side downward, bottom right to left, then left side upward. For a 4x3 room
            // away from the border that gives 14 indices, with a start in 0..9 and gaps of 2..9.
            var wall = new HashSet<int>();
            var minimumWallStart = Math.Min(wallPointCount, maxOpeningSpacing);
            var next = Random.Next(0, minimumWallStart);
            // The last index is the top of the left side, which meets index 0 at the top-left
            // corner; when 0 is picked, the count shrinks so that both cannot open.
            if (next == 0 && top && left)
                wallPointCount--;
            while (next < wallPointCount)
            {
                wall.Add(next);
                next += Random.Next(2, minimumWallStart);
            }

            // The numbering restarts here, and next runs on across the sides so that they share
            // the index set built above.
            next = 0;
            if (top)
            {
                for (var i = area.Left; i < area.Right; i++)
                {
                    if (wall.Contains(next++))
                        _roomGenerator.CreateHorizontalOpening(i, area.Top);
                }
            }

            if (right)
            {
                for (var j = area.Top; j < area.Bottom; j++)
                {
                    if (wall.Contains(next++))
                        _roomGenerator.CreateVerticalOpening(area.Right, j);
                }
            }

            if (bottom)
            {
                for (var k = area.Right - 1; k >= area.Left; k--)
                {
                    if (wall.Contains(next++))
                        _roomGenerator.CreateHorizontalOpening(k, area.Bottom);
                }
            }

            if (left)
            {
                for (var l = area.Bottom - 1; l >= area.Top; l--)
                {
                    if (wall.Contains(next++))
                        _roomGenerator.CreateVerticalOpening(area.Left, l);
                }
            }
        }

        private void PopulateLights()
        {
            // A second pass at half the spacing staggers the grid, so lights fall on cells (0,0),
            // (4,0)... and (2,2), (6,2)...
            AddLights(0);
            AddLights(LightSpacing / 2);
        }

        private void AddLights(int offset)
        {
            const float cellSize = 3f;
            const float lightRadius = 6f;

            for (var y = offset; y < CellHeight; y += LightSpacing)
            {
                for (var x = offset; x < CellWidth; x += LightSpacing)
                {
                    if (IsCellUsed(x, y))
                        continue;

                    // A cell is 3 units wide, and the light sits at its centre: cell (4,2) gives
                    // (13.5, 7.5).
                    var position = new Vector2
                        {
                            X = x * cellSize + cellSize / 2,
                            Y = y * cellSize + cellSize / 2
                        };
                    AddRandomLight(position, lightRadius);
                }
            }
        }

        private void GenerateRandomWalls()
        {
            const double maxAvailableWallPercent = 0.8;
            var availableWallCount = AvailableWallPoints.Count;
            // The limit is taken once, from the count at entry, and walls are plotted until fewer
            // than 80% of those points remain.
            var maxWallSize = (int)(availableWallCount * maxAvailableWallPercent);
            while (AvailableWallPoints.Count > maxWallSize)
                _wallGenerator.PlotRandomWall();
        }
    }
}
