/*
 * Writes rooms into a MapGenerator's cell-level data: boundary walls and used wall points, door
 * openings with closed-door placeholders and lights, room lighting, and per-cell floor ids. Inputs
 * are cell or wall-point coordinates; tile positions come from multiplying by 3, matching 3 by 3
 * tiles per cell.
 */
using System;
using FinalDays.Common.Models;
using FinalDays.Common.Services.Map;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps.Generation
{
    class RoomGenerator
    {
        private readonly MapGenerator _mapGenerator;

        public RoomGenerator(MapGenerator mapGenerator)
        {
            _mapGenerator = mapGenerator;
        }

        /// <summary>
        /// Each wall flag spans from a point to the next one, so edges stop before Right or Bottom,
        /// while every boundary point, corners included, is marked used. For area (2, 1, 3, 2),
        /// Horizontal is set at x 2 to 4 on rows 1 and 3, and Vertical at y 1 and 2 on columns 2
        /// and 5.
        /// </summary>
        public void PlotOutsideWalls(Rectangle area)
        {
            for (int x = area.Left; x < area.Right; x++)
            {
                _mapGenerator.AddWall(x, area.Top, WallFlags.Horizontal | WallFlags.HorizontalSeparator);
                _mapGenerator.AddWall(x, area.Bottom, WallFlags.Horizontal | WallFlags.HorizontalSeparator);
            }
            for (int y = area.Top; y < area.Bottom; y++)
            {
                _mapGenerator.AddWall(area.Left, y, WallFlags.Vertical | WallFlags.VerticalSeparator);
                _mapGenerator.AddWall(area.Right, y, WallFlags.Vertical | WallFlags.VerticalSeparator);
            }
            for (int x = area.Left; x <= area.Right; x++)
            {
                _mapGenerator.UseWallPoint(x, area.Top);
                _mapGenerator.UseWallPoint(x, area.Bottom);
            }
            for (int y = area.Top; y <= area.Bottom; y++)
            {
                _mapGenerator.UseWallPoint(area.Left, y);
                _mapGenerator.UseWallPoint(area.Right, y);
            }
        }

        public void CreateHorizontalOpening(int x, int y)
        {
            WallFlags wallFlags = _mapGenerator.Walls[_mapGenerator.GetWallIndex(x, y)];
            // Without a horizontal wall here, no door or lights are added, so a repeated call on
            // the same spot does nothing.
            if (!wallFlags.HasFlag(WallFlags.Horizontal))
                return;

            _mapGenerator.RemoveWall(x, y, WallFlags.Horizontal);
            // The door sits on the top tile row of cell (x, y), one tile in from its corner. Its
            // lights go half a tile above it, and one tile right and half a tile below.
            var position = new Vector2((x*3) + 1, (y*3));
            _mapGenerator.Placeholders[MapPlaceholderType.ClosedDoor].Add(position);

            _mapGenerator.AddLight(position + new Vector2(0f, -0.5f), 0.5f, DoorLightColor,
                LightingEffect.Flicker);
            _mapGenerator.AddLight(position + new Vector2(1, 0.5f), 0.5f, DoorLightColor,
                LightingEffect.Flicker);
        }

        public void CreateVerticalOpening(int x, int y)
        {
            WallFlags wallFlags = _mapGenerator.Walls[_mapGenerator.GetWallIndex(x, y)];
            if (!wallFlags.HasFlag(WallFlags.Vertical))
                return;

            _mapGenerator.RemoveWall(x, y, WallFlags.Vertical);
            // The door sits on the left tile column, one tile down from the cell corner. Its
            // lights go half a tile left of it, and half a tile right and one tile down.
            var position = new Vector2((x*3), (y*3) + 1);
            _mapGenerator.Placeholders[MapPlaceholderType.ClosedDoor].Add(position);

            _mapGenerator.AddLight(position + new Vector2(-0.5f, 0f), 0.5f, DoorLightColor,
                LightingEffect.Flicker);
            _mapGenerator.AddLight(position + new Vector2(0.5f, 1f), 0.5f, DoorLightColor,
                LightingEffect.Flicker);
        }

        private static readonly Color DoorLightColor = LightSource.CreateLightColor(0, 15, 0);
        
        public void CreateLights(Rectangle cellArea)
        {
            Color lightColor = GetRandomLightColor();
            // Both passes share one color; offsets 0 and 1 light alternate diagonals, such as
            // relative cells (0, 0) and (2, 0), then (1, 1) and (3, 1).
            AddLights(cellArea, lightColor, 0);
            AddLights(cellArea, lightColor, 1);
        }

        private void AddLights(Rectangle cellArea, Color color, int offset)
        {
            // The odd/even cells have a staggered offset in relation to each other.
            for (int y = cellArea.Top + offset; y < cellArea.Bottom; y += 2)
            {
                for (int x = cellArea.Left + offset; x < cellArea.Right; x += 2)
                {
                    // Each light sits at its cell's centre, 1.5 tiles in from the corner.
                    _mapGenerator.AddRandomLight(new Vector2((x * 3) + 1.5f, (y * 3) + 1.5f), 3.5f, color);
                }
            }
        }

        public void CreateFloodLight(Rectangle cellArea)
        {
            // The origin is the area's centre in tiles, and the radius is 1.5 tiles per cell of
            // the longer side; a 4 by 2 area at (0, 0) gives origin (6, 3) and radius 6.
            var origin = new Vector2((cellArea.Left + (cellArea.Width/2f))*3, (cellArea.Top + (cellArea.Height/2f))*3);
            var radius = Math.Max(cellArea.Width, cellArea.Height) * 1.5f;
            _mapGenerator.AddRandomLight(origin, radius, GetRandomLightColor());
        }

        /// <summary>
        /// Gets a color for a light source.
        /// </summary>
        private Color GetRandomLightColor()
        {
            // Random.Next(4) returns 0 to 3, so each channel is 3 to 6.
            return LightSource.CreateLightColor(
                3 + _mapGenerator.Random.Next(4),
                3 + _mapGenerator.Random.Next(4),
                3 + _mapGenerator.Random.Next(4));
        }

        public byte GetRandomFloorTile()
        {
            byte[] roomFloorTiles = _mapGenerator.FloorTheme.RoomFloorTiles;
            return roomFloorTiles[_mapGenerator.Random.Next(roomFloorTiles.Length)];
        }

        public void FillFloor(Rectangle cellArea, byte tileId)
        {
            // The renderer reads these per-cell ids for its floor tiles.
            for (int y = cellArea.Top; y < cellArea.Bottom; y++)
            {
                for (int x = cellArea.Left; x < cellArea.Right; x++)
                    _mapGenerator.Floors[_mapGenerator.GetCellIndex(x, y)] = tileId;
            }
        }
    }
}
