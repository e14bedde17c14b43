using FarseerPhysics.Dynamics;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Models.GameObjects
{
    /// <summary>
    /// A game object that the local player can interact with, outlined when it is the closest one in range.
    /// </summary>
    interface IHighlightable
    {
        Fixture HighlightSensor { get; }
        bool IsWithinHighlightRange(LocalPlayer owner);
        void DrawHighlight(SpriteBatch spriteBatch, float alpha);
    }
}
