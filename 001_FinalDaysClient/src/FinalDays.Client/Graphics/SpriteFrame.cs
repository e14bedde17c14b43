/*
 * Describes one sprite image held as a rectangle inside a texture, keeping both the pixel
 * rectangle and its normalized texture coordinates for drawing. Everything is computed once in the
 * constructor and read-only afterwards.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics
{
    public class SpriteFrame
    {
        public Texture2D Texture { get; }
        public Rectangle SourceRectangle { get; }
        public Vector2 SourceTextureCoordTL { get; }
        public Vector2 SourceTextureCoordBR { get; }
        public Vector2 Size { get; }
        public Vector2 Origin { get; }
        public Vector2 CropOffset { get; }
        public Vector2 Centre { get; }

        public SpriteFrame(Texture2D texture, Rectangle sourceRect) : this(texture, sourceRect,
            new Vector2(sourceRect.Width, sourceRect.Height), Vector2.Zero)
        {
        }

        public SpriteFrame(Texture2D texture, Rectangle sourceRect, Vector2 size, Vector2 pivotPoint)
        {
            Texture = texture;
            SourceRectangle = sourceRect;
            // Normalized corners of the source rectangle. For example, rectangle (32,0,32,32) on a
            // 128x64 texture gives top-left (0.25,0) and bottom-right (0.5,0.5).
            SourceTextureCoordTL = new Vector2((float) sourceRect.Left / texture.Width,
                    (float) sourceRect.Top / texture.Height);
            SourceTextureCoordBR = new Vector2((float) sourceRect.Right / texture.Width,
                (float) sourceRect.Bottom / texture.Height);
            Size = size;
            Centre = size / 2;
            // The pivot is a fraction of the source rectangle, not of Size. For example, pivot
            // (0.5,1) on 32x32 gives origin (16,32), centre (16,16) and CropOffset (0,16). The
            // two-argument constructor uses pivot zero, so CropOffset becomes -Size/2.
            Origin = new Vector2(sourceRect.Width * pivotPoint.X, sourceRect.Height * pivotPoint.Y);
            CropOffset = Origin - Centre;
        }
    }
}
