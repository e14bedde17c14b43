/*
 * Pushes one light's settings into the shared lighting shader and applies its first pass for the
 * next draw. The position overload also sets centre and squared radius; the colour-only overload
 * keeps the last ones set.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Lighting
{
    static class LightEffectHelper
    {
        private static Effect Effect => ContentProvider.LightEffect;

        public static void Apply(Vector2 position, float radiusSquared, Color color, float strength = 1)
        {
            Effect.Parameters["lightSource"].SetValue(position);
            Effect.Parameters["lightRadiusSquared"].SetValue(radiusSquared);
            SetColor(color, strength);
            Apply();
        }

        public static void Apply(Color color, float strength = 1)
        {
            SetColor(color, strength);
            Apply();
        }

        private static void SetColor(Color color, float strength)
        {
            // Maps 0–255 channels to 0–1 scaled by strength, e.g. R 255 at strength 2 gives 2.0.
            var ratio = strength / 255f;
            var r = color.R * ratio;
            var g = color.G * ratio;
            var b = color.B * ratio;
            Effect.Parameters["color"].SetValue(new Vector3(r, g, b));
        }

        private static void Apply()
        {
            Effect.Techniques[0].Passes[0].Apply();
        }
    }
}
