using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Lighting
{
    public interface ILightRenderer
    {
        Vector2 Origin { get; }
        float Radius { get; }
        bool HasShadows { get; }
        float Height { get; }
        Rectangle CoveredMapArea { get; }
        bool IsVisible { get; }
        bool IsDirty { get; set; }
        bool IsInactive { get; }
        void Update();
        void Render(GraphicsDevice graphicsDevice);
        void Deactivate();
    }
}
