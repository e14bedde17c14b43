/*
 * Pairs two rooms with the point path of the corridor joining them; the path list is stored by
 * reference, not copied.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace FinalDays.Server.Services.Maps.Generation {
    internal class RoomCorridor {
        public Room Room1 { get; }
        public Room Room2 { get; }

        public List<Point> Path { get; }

        public RoomCorridor(Room room1, Room room2, List<Point> path) {
            Room1 = room1;
            Room2 = room2;
            Path = path;
        }
    }
}
