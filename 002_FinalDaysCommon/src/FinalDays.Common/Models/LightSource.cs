using System;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models
{
    /// <summary>
    /// A light placed on the map, as sent to the clients in the map packet.
    /// </summary>
    public class LightSource
    {
        /// <summary>
        /// Colours travel with 4 bits per channel.
        /// </summary>
        public static readonly Color DefaultLightColor = CreateLightColor(15, 15, 15);

        public Vector2 Position { get; }
        public float Radius { get; }
        public Color Color { get; }
        public LightingEffect Effect { get; }

        public LightSource(Vector2 position, float radius, Color color, LightingEffect effect, Random random)
        {
            Position = position;
            Radius = radius;
            Color = color;
            Effect = effect == LightingEffect.RandomFlicker
                ? (random != null && random.Next(2) == 0 ? LightingEffect.Flicker : LightingEffect.Static)
                : effect;
        }

        public LightSource(Vector2 position, LightSource template, Random random)
            : this(position, template.Radius, template.Color, template.Effect, random)
        {
        }

        /// <summary>
        /// Creates a colour from 4-bit channels (0-15).
        /// </summary>
        public static Color CreateLightColor(int r, int g, int b)
        {
            return new Color(r * 17, g * 17, b * 17);
        }
    }
}
