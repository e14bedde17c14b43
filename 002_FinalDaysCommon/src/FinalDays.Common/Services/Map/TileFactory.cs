/*
 * Builds tile objects from map tile ids. Id 255 becomes a MaskTile, ids in a fixed collidable set
 * become tiles through an overridable hook, and all other ids become plain MapTiles with no
 * physics. The physics world and the body-creation flag are fixed per factory and handed to each
 * physics tile.
 */
using System.Collections.Generic;
using FarseerPhysics.Dynamics;
using FinalDays.Common.Models;
using FinalDays.Common.Models.MapTiles;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Services.Map
{
    public class TileFactory
    {
        private readonly World _physicsWorld;
        private readonly bool _doesCreatePhysicsBodies;
        private static readonly HashSet<byte> CollidableTiles;

        static TileFactory()
        {
            CollidableTiles = new HashSet<byte> { 15 };
            // The collidable set is 15 plus four runs of eight ids: 64-71, 80-87, 160-167 and
            // 176-183. These are the plain and stone wall ids used by WallJoiner.
            for (int i = 0; i < 8; i++)
            {
                CollidableTiles.Add((byte)(i + 64));
                CollidableTiles.Add((byte)(i + 80));
                CollidableTiles.Add((byte)(i + 160));
                CollidableTiles.Add((byte)(i + 176));
            }
        }

        public TileFactory(World physicsWorld, bool doesCreatePhysicsBodies = true)
        {
            _physicsWorld = physicsWorld;
            // Passed unchanged to every MaskTile and CollidableTile this factory creates.
            _doesCreatePhysicsBodies = doesCreatePhysicsBodies;
        }

        public MapTile CreateTile(IMap map, byte tileId, int x, int y, bool isIndestructible = false)
        {
            if (tileId == 255)
            {
                // Checked before the collidable set. Since 255 isn't in that set, the order
                // doesn't change the result.
                return new MaskTile(tileId, _physicsWorld, new Vector2(x, y), _doesCreatePhysicsBodies);
            }
            else if (IsCollidableTile(tileId))
            {
                return CreateCollidableTile(map, tileId, x, y, isIndestructible);
            }
            else
            {
                return new MapTile(tileId);
            }
        }

        public static bool IsCollidableTile(byte tileId)
        {
            return CollidableTiles.Contains(tileId);
        }

        /// <summary>
        /// The base version ignores map and isIndestructible. They are available to subclasses that
        /// override this hook.
        /// </summary>
        protected virtual MapTile CreateCollidableTile(IMap map, byte tileId, int x, int y, bool isIndestructible)
        {
            return new CollidableTile(tileId, _physicsWorld, new Vector2(x, y), _doesCreatePhysicsBodies);
        }
    }
}
