using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Table
{
    /// <summary>
    /// One line of a text column.
    /// </summary>
    internal interface ILine
    {
        Vector2 Size { get; }
        int LineSpacing { get; }

        void Draw(SpriteBatch spriteBatch, Vector2 position, float alpha = 1f, float scale = 1f);
    }
}
