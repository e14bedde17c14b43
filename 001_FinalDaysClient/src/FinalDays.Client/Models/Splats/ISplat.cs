using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.Splats
{
    public interface ISplat
    {
        bool IsActive { get; }
        Vector2 SimPosition { get; }
        bool IsAlwaysDrawn { get; }
        void Draw(SpriteBatch spriteBatch);
        void Deactivate();
    }

    public interface IFlyingSplat : ISplat
    {
        bool HasLanded { get; }
    }
}
