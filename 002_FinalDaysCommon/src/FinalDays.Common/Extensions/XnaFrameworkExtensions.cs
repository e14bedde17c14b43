using System.Text;
using FarseerPhysics;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Common.Extensions
{
    /// <summary>
    /// Text drawing with outlines and shadows, and small helpers on MonoGame and Farseer types.
    /// </summary>
    public static class XnaFrameworkExtensions
    {
        private static readonly Vector2[] OutlineOffsets =
        {
            new Vector2(-1, -1), new Vector2(0, -1), new Vector2(1, -1), new Vector2(-1, 0),
            new Vector2(1, 0), new Vector2(-1, 1), new Vector2(0, 1), new Vector2(1, 1)
        };

        public static void DrawString(SpriteBatch spriteBatch, SpriteFont font, string text, Vector2 position, Color color,
            float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            spriteBatch.DrawString(font, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        public static void DrawStringWithOutline(this SpriteBatch spriteBatch, SpriteFont font, string text,
            Vector2 position, Color color, float rotation = 0, Vector2 origin = default, float scale = 1,
            SpriteEffects effects = SpriteEffects.None, float depth = 0, Color? outlineColor = null)
        {
            DrawOutline(spriteBatch, font, text, position, outlineColor ?? Color.Black * (color.A / 255f), rotation,
                origin, scale, effects, depth);
            spriteBatch.DrawString(font, text, position, color, rotation, origin, scale, effects, depth);
        }

        public static void DrawStringWithOutlineAndShadow(this SpriteBatch spriteBatch, SpriteFont font, string text,
            Vector2 position, Color color, float rotation = 0, Vector2 origin = default, float scale = 1,
            SpriteEffects effects = SpriteEffects.None, float layerDepth = 0, Color? outlineColor = null)
        {
            Color outline = outlineColor ?? Color.Black * (color.A / 255f);
            DrawOutline(spriteBatch, font, text, position + new Vector2(2), outline, rotation, origin, scale,
                effects, layerDepth);
            DrawStringWithOutline(spriteBatch, font, text, position, color, rotation, origin, scale, effects, layerDepth,
                outline);
        }

        public static void DrawStringWithBlackOutline(this SpriteBatch spriteBatch, SpriteFont font, string text,
            Vector2 position, Color color, float rotation = 0, Vector2 origin = default, float scale = 1,
            SpriteEffects effects = SpriteEffects.None, float layerDepth = 0)
        {
            DrawStringWithOutline(spriteBatch, font, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        /// <summary>
        /// Draws the text with a black outline and a black drop shadow outlineDepth pixels below right of it; the
        /// outline and shadow are drawn at outlineShadowAlpha of the text's alpha.
        /// </summary>
        public static void DrawStringWithBlackOutlineAndShadow(this SpriteBatch spriteBatch, SpriteFont font,
            string text, Vector2 position, Color color, float rotation = 0, Vector2 origin = default, float scale = 1,
            SpriteEffects effects = SpriteEffects.None, float layerDepth = 0, float outlineDepth = 2,
            float outlineShadowAlpha = 1)
        {
            Color black = Color.Black * (color.A / 255f * outlineShadowAlpha);
            DrawOutline(spriteBatch, font, text, position + new Vector2(outlineDepth), black, rotation, origin, scale,
                effects, layerDepth);
            DrawOutline(spriteBatch, font, text, position, black, rotation, origin, scale, effects, layerDepth);
            spriteBatch.DrawString(font, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        public static void DrawStringWithBlackOutlineAndShadow(this SpriteBatch spriteBatch, SpriteFont font,
            StringBuilder text, Vector2 position, Color color, float rotation = 0, Vector2 origin = default,
            float scale = 1, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0, float outlineDepth = 2,
            float outlineShadowAlpha = 1)
        {
            DrawStringWithBlackOutlineAndShadow(spriteBatch, font, text.ToString(), position, color, rotation, origin,
                scale, effects, layerDepth, outlineDepth, outlineShadowAlpha);
        }

        public static void DrawStringWithShadow(this SpriteBatch spriteBatch, SpriteFont font, string text,
            Vector2 position, Color color, float rotation = 0, Vector2 origin = default, float scale = 1,
            SpriteEffects effects = SpriteEffects.None, float layerDepth = 0, float shadowDepth = 1,
            float shadowAlpha = 1)
        {
            spriteBatch.DrawString(font, text, position + new Vector2(shadowDepth),
                Color.Black * (color.A / 255f * shadowAlpha), rotation, origin, scale, effects, layerDepth);
            spriteBatch.DrawString(font, text, position, color, rotation, origin, scale, effects, layerDepth);
        }

        /// <summary>
        /// Draws the text centred on the position, one line under another, each line centred on its own.
        /// </summary>
        public static void DrawCenteredString(this SpriteBatch spriteBatch, SpriteFont font, string text,
            Vector2 position, Color color)
        {
            string[] lines = text.Split('\n');
            float y = position.Y - lines.Length * font.LineSpacing / 2f;
            foreach (string line in lines)
            {
                Vector2 size = font.MeasureString(line);
                spriteBatch.DrawString(font, line, new Vector2((int)(position.X - size.X / 2f), (int)y), color);
                y += font.LineSpacing;
            }
        }

        /// <summary>
        /// Breaks the text into lines at spaces so that no line is wider than width (a single longer word keeps its
        /// own line); line breaks already in the text are kept.
        /// </summary>
        public static string WrapString(this SpriteFont font, string text, float width)
        {
            var result = new StringBuilder(text.Length + 16);
            float spaceWidth = font.MeasureString(" ").X;
            string[] paragraphs = text.Split('\n');
            for (int p = 0; p < paragraphs.Length; p++)
            {
                if (p > 0)
                {
                    result.Append('\n');
                }

                float lineWidth = 0;
                foreach (string word in paragraphs[p].Split(' '))
                {
                    float wordWidth = font.MeasureString(word).X;
                    if (lineWidth > 0 && lineWidth + spaceWidth + wordWidth > width)
                    {
                        result.Append('\n');
                        lineWidth = 0;
                    }
                    else if (lineWidth > 0)
                    {
                        result.Append(' ');
                        lineWidth += spaceWidth;
                    }

                    result.Append(word);
                    lineWidth += wordWidth;
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// The colour with its red, green and blue scaled by shade (0 = black, 1 = unchanged), alpha kept.
        /// </summary>
        public static Color GetShade(this Color color, float shade)
        {
            return new Color((int)(color.R * shade), (int)(color.G * shade), (int)(color.B * shade), color.A);
        }

        public static void ClearTarget(this GraphicsDevice graphicsDevice, Color color)
        {
            graphicsDevice.Clear(ClearOptions.Target, color, 0, 0);
        }

        public static void ClearTarget(this GraphicsDevice graphicsDevice, Vector4 color)
        {
            graphicsDevice.Clear(ClearOptions.Target, color, 0, 0);
        }

        public static void ClearAll(this GraphicsDevice graphicsDevice, Vector4 color, float depth, int stencil)
        {
            graphicsDevice.Clear(ClearOptions.Target | ClearOptions.DepthBuffer | ClearOptions.Stencil, color, depth,
                stencil);
        }

        public static Vector2 ToDisplayUnits(this Vector2 simUnits)
        {
            return ConvertUnits.ToDisplayUnits(simUnits);
        }

        public static Vector2 ToSimUnits(this Vector2 displayUnits)
        {
            return ConvertUnits.ToSimUnits(displayUnits);
        }

        public static float RotateTowards(this float angle, float targetAngle, float maxStep)
        {
            return MyMath.RotateTowards(angle, targetAngle, maxStep);
        }

        public static float RoundTo(this float value, float step)
        {
            return MyMath.RoundTo(value, step);
        }

        private static void DrawOutline(SpriteBatch spriteBatch, SpriteFont font, string text, Vector2 position,
            Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth)
        {
            foreach (Vector2 offset in OutlineOffsets)
            {
                spriteBatch.DrawString(font, text, position + offset, color, rotation, origin, scale, effects, layerDepth);
            }
        }
    }
}
