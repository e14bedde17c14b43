using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    /// <summary>
    /// A rectangular piece of a table that knows its size and draws itself at a position.
    /// </summary>
    internal interface ICellView
    {
        Vector2 Size { get; }

        void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1f);
    }
}
