/*
 * Decides which collidable map tiles can be destroyed on the server. Tiles flagged indestructible,
 * tiles on the map's outer border and tile id 15 are built by the base factory. Any other
 * collidable tile becomes a DestructibleTile tied to the server.
 */
using FinalDays.Common.Models;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using System.Collections.Generic;

namespace FinalDays.Server.Models.MapTiles
{
    internal class ServerTileFactory : TileFactory
    {
        private static readonly HashSet<byte> IndestructibleTiles = new()
        {
            15
        };

        private readonly GameServer _server;

        public ServerTileFactory(GameServer server) : base(server.PhysicsWorld, false)
        {
            _server = server;
        }

        protected override MapTile CreateCollidableTile(
            IMap map,
            byte tileId,
            int x,
            int y,
            bool isIndestructible)
        {
            if (isIndestructible || IsMapEdge(map, x, y) || IndestructibleTiles.Contains(tileId))
            {
                return base.CreateCollidableTile(map, tileId, x, y, isIndestructible);
            }

            // The false argument is handed on as willCreateBody to the base tile constructor.
            return new DestructibleTile(
                _server,
                tileId,
                new Vector2(x, y),
                false
            );
        }

        private static bool IsMapEdge(IMap map, int x, int y)
        {
            // Example: on a 10 by 8 map, tiles with x of 0 or 9, or y of 0 or 7, count as edges.
            return x == 0 || y == 0 || x == map.Width - 1 || y == map.Height - 1;
        }
    }
}
