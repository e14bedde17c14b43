using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.MapTiles
{
    /// <summary>
    /// A tile that the players will collide with.
    /// </summary>
    public class CollidableTile : PhysicsTile, ILightOccluder, ISoundOccluder, IShootable
    {
        /// <summary>
        /// Walls category; its interfaces mark it as blocking light, sound and shots. With
        /// willCreateBody false, the body is made when Body is first read.
        /// </summary>
        public CollidableTile(byte tileId, World physicsWorld, Vector2 position, bool willCreateBody) 
            : base(tileId, physicsWorld, position, CollisionCategory.Walls, willCreateBody)
        {
            // DO NOTHING
        }
    }
}
