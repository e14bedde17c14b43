using System.Collections.Generic;
using FinalDays.Common.Extensions;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Services.Maps.Generation.Delaunay;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps.Generation {
    internal class Room {
        /// <summary>
        /// Declares whether we are measuring relative to the start or the exit.
        /// </summary>
        public enum DistanceType {
            Start,
            Exit
        }

        /// <summary>
        /// Gets or sets the minimum density per cell of crates.
        /// </summary>
        public float CrateDensity { get; set; } = 0.15f;

        /// <summary>
        /// Gets or sets the minimum density per cell of enemies.
        /// </summary>
        public float EnemyDensity { get; set; } = 0.2f;

        /// <summary>
        /// Gets or sets the placeholder type that will be used when spawning normal enemies.
        /// </summary>
        public MapPlaceholderType EnemyPlaceholder { get; set; }

        /// <summary>
        /// Gets or sets the placeholder type that will be used when spawning special enemies.
        /// </summary>
        public MapPlaceholderType SpecialEnemyPlaceholder { get; set; }

        /// <summary>
        /// Gets or sets the minimum density per cell of special enemies.
        /// </summary>
        public float SpecialEnemyDensity { get; set; }

        /// <summary>
        /// Gets the collection of other rooms that the player can walk between directly via this room.
        /// </summary>
        public HashSet<Room> Connections { get; }

        /// <summary>
        /// Gets the collection of other rooms that have been merged into this room.
        /// </summary>
        public List<Room> MergedRooms { get; }

        /// <summary>
        /// Gets the collective cell bounds of this area.
        /// </summary>
        public Rectangle CellArea { get; private set; }

        /// <summary>
        /// Gets the collective wall point bounds of this area (ie. including the walls themselves).
        /// </summary>
        public Rectangle WallPointArea { get; private set; }

        /// <summary>
        /// Gets the collective pixel bounds of this area, including walls and space between room pieces.
        /// </summary>
        public Rectangle Area { get; private set; }

        /// <summary>
        /// Gets the central Vertex location for use with the Delaunay Triangulation algorithm.
        /// </summary>
        public Vertex NetworkVertex { get; private set; }

        /// <summary>
        /// Gets the mid-point of the room in tiles.
        /// </summary>
        public Point MidPoint { get; private set; }

        /// <summary>
        /// Gets a value indicating whether this room is a stamped prefab or a dynamic room.
        /// </summary>
        public bool IsPrefab { get; }

        /// <summary>
        /// Gets or sets a value indicating whether this room is allowed to be merged with other rooms.
        /// </summary>
        public bool CanBeMerged { get; set; } = true;

        /// <summary>
        /// Gets the raw tile Id for the whole-room tile to be stamped under rooms of this area.
        /// </summary>
        public int FloorTileId { get; }

        /// <summary>
        /// Gets the distance in rooms, to this room, from the start.
        /// </summary>
        public int DistanceFromStart { get; private set; } = -1;

        /// <summary>
        /// Gets the distance in rooms, to this room, from the exit.
        /// </summary>
        public int DistanceFromExit { get; private set; } = -1;

        /// <summary>
        /// Create a new dynamic or prefab room for the map.
        /// </summary>
        /// <param name="cellArea"> The cell-based area of the room, including walls. </param>
        /// <param name="floorTileId"> The raw tile Id for the whole-room tile to be stamped as the floor of this area. </param>
        /// <param name="isPrefab"> Whether or not this room is a stamped prefab room or a dynamic room. </param>
        public Room(Rectangle cellArea, int floorTileId = -1, bool isPrefab = false) {
            SetArea(cellArea);

            IsPrefab = isPrefab;
            FloorTileId = floorTileId;
            EnemyPlaceholder = MapPlaceholderType.Enemy;
            SpecialEnemyPlaceholder = MapPlaceholderType.SpecialEnemy;
            Connections = new HashSet<Room>();
            MergedRooms = new List<Room>();
        }

        public void SetArea(Rectangle cellArea) {
            CellArea = cellArea;
            WallPointArea = new Rectangle(cellArea.Left, cellArea.Top, cellArea.Width + 1, cellArea.Height + 1);
            Area = new Rectangle(cellArea.Left * 3, cellArea.Top * 3, cellArea.Width * 3 + 1, cellArea.Height * 3 + 1);
            NetworkVertex = new Vertex(cellArea.X + (cellArea.Width - 1) / 2f, cellArea.Y + (cellArea.Height - 1) / 2f);
            MidPoint = new Point((int)NetworkVertex.X, (int)NetworkVertex.Y);
        }

        public void Shift(int x, int y) {
            if (x == 0 && y == 0) {
                return;
            }

            SetArea(new Rectangle(CellArea.X + x, CellArea.Y + y, CellArea.Width, CellArea.Height));
        }

        public void Resize(int width, int height) {
            int offsetWidth = CellArea.Width - width;
            int offsetHeight = CellArea.Height - height;
            SetArea(new Rectangle(CellArea.X + offsetWidth / 2, CellArea.Y + offsetHeight / 2, width, height));
        }

        public void ConnectTo(Room otherRoom) {
            if (!Connections.Contains(otherRoom)) {
                Connections.Add(otherRoom);
            }
        }

        public void MergeWith(Room otherRoom) {
            MergedRooms.Add(otherRoom);
        }

        public int GetMergedArea() {
            int area = CellArea.GetArea();
            foreach (Room room in MergedRooms) {
                area += room.CellArea.GetArea();
            }
            return area;
        }

        public int GetDistance(DistanceType type) {
            switch (type) {
                case DistanceType.Start:
                    return DistanceFromStart;
                default:
                    return DistanceFromExit;
            }
        }

        public void SetDistance(DistanceType type, int distance) {
            switch (type) {
                case DistanceType.Start:
                    DistanceFromStart = distance;
                    break;
                default:
                    DistanceFromExit = distance;
                    break;
            }
        }

        public bool DoesFloorTileMatch(Room otherRoom) {
            if (FloorTileId < 0 || otherRoom.FloorTileId < 0) {
                return false;
            }
            return FloorTileId == otherRoom.FloorTileId;
        }
    }
}
