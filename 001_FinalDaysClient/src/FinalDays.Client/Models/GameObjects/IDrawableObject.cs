using FinalDays.Client.Graphics;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.GameObjects
{
    /// <summary>
    /// A game object that the world renderer draws: its sprites (batched) and its shadow.
    /// </summary>
    interface IDrawableObject
    {
        void BatchDraw(SpriteBatcher spriteBatcher);
        void DrawShadow(SpriteBatch spriteBatch);
    }
}
