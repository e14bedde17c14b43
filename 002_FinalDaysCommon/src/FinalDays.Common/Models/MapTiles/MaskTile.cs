/*
 * Static physics tile in the MaskWalls category that occludes light, but unlike CollidableTile is
 * not marked as sound occluder or shootable.
 */
using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.MapTiles
{
    public class MaskTile : PhysicsTile, ILightOccluder
    {
        public MaskTile(byte tileId, World physicsWorld, Vector2 position, bool willCreateBody) 
            : base(tileId, physicsWorld, position, CollisionCategory.MaskWalls, willCreateBody)
        {
            // DO NOTHING
        }
    }
}
