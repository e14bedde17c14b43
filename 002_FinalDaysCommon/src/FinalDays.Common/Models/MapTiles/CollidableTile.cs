using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.MapTiles
{
    /// <summary>
    /// A tile that the players will collide with.
    /// </summary>
    public class CollidableTile : PhysicsTile, ILightOccluder, ISoundOccluder, IShootable
    {
        public CollidableTile(byte tileId, World physicsWorld, Vector2 position, bool willCreateBody) 
            : base(tileId, physicsWorld, position, Category.Cat31, willCreateBody)
        {
            // DO NOTHING
        }
    }
}
