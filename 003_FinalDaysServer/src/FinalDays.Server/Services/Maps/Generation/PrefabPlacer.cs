/*
 * Places prefab rooms on the generator's cell grid and maps their contents into world orientation.
 * PrefabPlacer picks an orientation and a free cell position, then PlacePrefab records a
 * PrefabPlacement, adds a prefab Room and marks the cells and wall points as used on the
 * MapGenerator. PrefabPlacement reads the prefab through a rotation. It maps each placed tile back
 * to its source tile and swaps directional tile ids through TileRotation tables. It also turns
 * placeholders, lights and sensors to match. One cell spans three tiles.
 */
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Services.Maps.Generation.Delaunay;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps.Generation {
    /// <summary>
    /// Stores a reference to a <see cref="Prefab"/>, its <see cref="OrientationType"/> as rotated, and its <see cref="Point"/> position in cells.
    /// </summary>
    internal class PrefabPlacement {
        /// <summary>
        /// Represents the tiles that should be replaced when a <see cref="Prefab"/> is rotated.
        /// </summary>
        private static readonly List<TileRotation> TileRotations = new List<TileRotation> {
            new TileRotation(43, 42, 44, 41), new TileRotation(58, 57),
            new TileRotation(100, 99), new TileRotation(116, 115),
            new TileRotation(132, 131), new TileRotation(143, 143, 126, 126),
            new TileRotation(159, 159, 110, 110), new TileRotation(127, 127, 142, 142),
            new TileRotation(111, 111, 158, 158), new TileRotation(97, 97, 98, 98),
            new TileRotation(128, 128, 129, 129), new TileRotation(144, 146, 145, 147),
            new TileRotation(148, 149, 151, 150), new TileRotation(152, 153, 155, 154)
        };

        /// <summary>
        /// Represents the upper tiles that should be replaced when a <see cref="Prefab"/> is rotated.
        /// </summary>
        private static readonly List<TileRotation> UpperTileRotations = new List<TileRotation> {
            new TileRotation(64, 51, 96, 49), new TileRotation(65, 66, 82, 81), new TileRotation(97, 98, 114, 113),
            new TileRotation(50, 80), new TileRotation(67, 83),
            new TileRotation(1, 3, 35, 33), new TileRotation(2, 19, 34, 17), new TileRotation(4, 5, 21, 20)
        };

        private readonly MapGenerator _mapGenerator;

        public Prefab Prefab { get; }
        public Point CellPosition { get; }
        public Point Position { get; }
        public OrientationType Orientation { get; }

        /// <summary>
        /// For 90 and 270 degree orientations, width and height swap.
        /// </summary>
        public int CellWidth => IsFlipped ? Prefab.CellHeight : Prefab.CellWidth;
        public int CellHeight => IsFlipped ? Prefab.CellWidth : Prefab.CellHeight;
        public int Width => IsFlipped ? Prefab.Height : Prefab.Width;
        public int Height => IsFlipped ? Prefab.Width : Prefab.Height;
        public bool IsIndestructible { get; }
        private bool IsFlipped => Orientation == OrientationType.Rotate90 || Orientation == OrientationType.Rotate270;

        public PrefabPlacement(MapGenerator mapGenerator, Prefab prefab, Point cellPosition, OrientationType orientation, bool isIndestructible = false) {
            _mapGenerator = mapGenerator;
            Prefab = prefab;
            CellPosition = cellPosition;
            // Cell (2, 5) gives tile position (6, 15).
            Position = new Point(CellPosition.X * 3, CellPosition.Y * 3);
            Orientation = orientation;
            IsIndestructible = isIndestructible;
        }

        /// <summary>
        /// x and y are in placed tile coordinates relative to Position. They are mapped back to
        /// prefab coordinates, and then both layers' ids are rotated.
        /// </summary>
        public TileData GetTile(int x, int y) {
            TileData tile = Prefab.GetTile(FromRotatedPosition(x, y));
            return new TileData(GetRotatedTile(tile.Id, TileRotations), GetRotatedTile(tile.UpperId, UpperTileRotations), IsIndestructible);
        }

        private byte GetRotatedTile(byte tileId, List<TileRotation> tileRotations) {
            TileRotation rotation = tileRotations.FirstOrDefault(tr => tr.Contains(tileId));
            // The first table entry containing the id wins; an id found in no entry is returned
            // unchanged.
            return rotation?.GetRotatedTile(tileId, Orientation) ?? tileId;
        }

        /// <summary>
        /// Getter proxy for Prefab private Placeholders.
        /// </summary>
        public IEnumerable<Vector2> GetPlaceholders(MapPlaceholderType type) {
            // Unlike the light and sensor methods, these positions are not offset by Position and
            // stay relative to the placement's corner.
            return Prefab.Placeholders[type].Select(ToRotatedPosition);
        }

        public IEnumerable<LightSource> GetPlacedLights() {
            return Prefab.Lights.Select(light => new LightSource(Position.ToVector2() + ToRotatedPosition(light.Position), light, _mapGenerator.Random));
        }

        public IEnumerable<SensorDetail> GetPlacedSensors() {
            return Prefab.SensorDetails.Select(sensor => new SensorDetail(Position.ToVector2() + ToRotatedPosition(sensor.Position), ToRotatedSize(sensor.Size)));
        }

        #region Helpers

        private Point FromRotatedPosition(int x, int y) {
            Vector2 position = GetRotatedPosition(new Vector2(x, y), true);
            return new Point((int)position.X, (int)position.Y);
        }

        private Vector2 ToRotatedPosition(Vector2 position) {
            return GetRotatedPosition(position, false);
        }

        /// <summary>
        /// isRotated true converts placed coordinates to prefab coordinates, and false converts the
        /// other way. For a 6×3 prefab at Rotate90, prefab point (0, 0) maps forward to (2, 0), and
        /// (2, 0) maps back to (0, 0). Rotate180 is its own inverse, and Default returns the
        /// position unchanged.
        /// </summary>
        private Vector2 GetRotatedPosition(Vector2 position, bool isRotated) {
            if ((isRotated && Orientation == OrientationType.Rotate90) || (!isRotated && Orientation == OrientationType.Rotate270)) {
                return new Vector2(position.Y, (isRotated ? Prefab.Height : Prefab.Width) - 1 - position.X);
            }
            if (Orientation == OrientationType.Rotate180) {
                return new Vector2(Prefab.Width - 1 - position.X, Prefab.Height - 1 - position.Y);
            }
            if ((isRotated && Orientation == OrientationType.Rotate270) || (!isRotated && Orientation == OrientationType.Rotate90)) {
                return new Vector2((isRotated ? Prefab.Width : Prefab.Height) - 1 - position.Y, position.X);
            }
            return position;
        }

        /// <summary>
        /// Sizes only swap axes; a 180 degree turn keeps them.
        /// </summary>
        private Vector2 ToRotatedSize(Vector2 size) {
            if (Orientation == OrientationType.Default || Orientation == OrientationType.Rotate180) {
                return size;
            }
            return new Vector2(size.Y, size.X);
        }

        #endregion Helpers
    }

    internal class PrefabPlacer {
        private readonly MapGenerator _mapGenerator;

        public PrefabPlacer(MapGenerator mapGenerator) {
            _mapGenerator = mapGenerator;
        }

        public void PlacePrefabRandomly(Prefab prefab) {
            // Next(4) yields 0 to 3, cast straight to an orientation value.
            var orientation = (OrientationType)(0 + _mapGenerator.Random.Next(4));
            Point? cellPosition = FindRandomAvailablePosition(prefab, orientation);
            if (!cellPosition.HasValue) {
                // If no free spot is found, the prefab is silently skipped.
                return;
            }
            PlacePrefab(prefab, cellPosition.Value, orientation);
        }

        private Point? FindRandomAvailablePosition(Prefab prefab, OrientationType orientation) {
            bool isFlipped = orientation == OrientationType.Rotate90 || orientation == OrientationType.Rotate270;

            int width = isFlipped ? prefab.CellHeight : prefab.CellWidth;
            int height = isFlipped ? prefab.CellWidth : prefab.CellHeight;

            int attempts = 0;
            // Ten random tries at most, then the method returns null.
            while (attempts++ < 10) {
                // The range starts at 1 and ends at CellWidth - width - 1, which leaves a cell of
                // margin on both sides of the grid.
                int x = _mapGenerator.Random.NextInclusive(1, _mapGenerator.CellWidth - width - 1);
                int y = _mapGenerator.Random.NextInclusive(1, _mapGenerator.CellHeight - height - 1);

                // The rectangle is one larger than the cell footprint because wall points span one
                // more than cells.
                if (_mapGenerator.IsWallAreaFree(new Rectangle(x, y, width + 1, height + 1))) {
                    return new Point(x, y);
                }
            }

            // Give up.
            return null;
        }

        /// <summary>
        /// This does not check for overlap itself; callers passing a fixed position must ensure the
        /// space is free.
        /// </summary>
        public void PlacePrefab(Prefab prefab, Point cellPosition, OrientationType orientation = OrientationType.Default, bool isIndestructible = false) {
            var placement = new PrefabPlacement(_mapGenerator, prefab, cellPosition, orientation, isIndestructible);
            _mapGenerator.PrefabPlacements.Add(placement);

            var roomArea = new Rectangle(cellPosition.X, cellPosition.Y, placement.CellWidth, placement.CellHeight);
            // A floor id of -1 makes DoesFloorTileMatch always return false for this room.
            _mapGenerator.Rooms.Add(new Room(roomArea, -1, true));
            _mapGenerator.UseCells(roomArea);
            _mapGenerator.UseWallPoints(new Rectangle(cellPosition.X, cellPosition.Y, placement.CellWidth + 1, placement.CellHeight + 1));
        }
    }

    /// <summary>
    /// Holds four ids indexed by orientation value.
    /// </summary>
    internal class TileRotation {
        private readonly IList<byte> _tileIds;

        public TileRotation(byte defaultId, byte rotated90Id, byte rotated180Id, byte rotated270Id) {
            _tileIds = new[] { defaultId, rotated90Id, rotated180Id, rotated270Id };
        }

        public TileRotation(byte horizontalId, byte verticalId) {
            // Odd orientation values swap horizontal and vertical, and even values keep the id.
            _tileIds = new[] { horizontalId, verticalId, horizontalId, verticalId };
        }

        public bool Contains(byte tileId) {
            return _tileIds.Contains(tileId);
        }

        public byte GetRotatedTile(byte tileId, OrientationType orientation) {
            // The caller must check Contains first, because an id not in the list gives IndexOf
            // -1. For example, 42 in (43, 42, 44, 41) with an orientation valued 1 moves from
            // index 1 to index 2, giving 44.
            int index = (_tileIds.IndexOf(tileId) + (int)orientation) % 4;
            return _tileIds[index];
        }
    }
}
