using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.GameObjects
{
    /// <summary>
    /// A game object that draws debug information about itself.
    /// </summary>
    interface IDebugDraw
    {
        void DrawDebug(SpriteBatch spriteBatch);
    }
}
