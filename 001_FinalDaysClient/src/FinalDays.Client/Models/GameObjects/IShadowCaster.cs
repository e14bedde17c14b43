using Microsoft.Xna.Framework;

namespace FinalDays.Client.Models.GameObjects
{
    /// <summary>
    /// A game object that casts a shadow from the lights around it.
    /// </summary>
    interface IShadowCaster
    {
        float ShadowWidth { get; }
        float Height { get; }
        Vector2 GetMainShapePosition();
    }
}
