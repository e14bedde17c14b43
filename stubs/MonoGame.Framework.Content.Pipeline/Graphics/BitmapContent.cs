// Replacement for part of MonoGame.Framework.Content.Pipeline, written for Final Days from the game's calls:
// a bitmap held in memory (width, height, raw pixel bytes) that DynamicFont grows as it adds glyphs, and a
// copy of a region from one bitmap to another with the same pixel layout.

using System;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Content.Pipeline.Graphics
{
    public abstract class BitmapContent
    {
        public int Width { get; }

        public int Height { get; }

        protected BitmapContent(int width, int height)
        {
            if (width < 0 || height < 0)
            {
                throw new ArgumentOutOfRangeException(width < 0 ? nameof(width) : nameof(height));
            }

            Width = width;
            Height = height;
        }

        // The pixels row by row, top row first, as a copy.
        public abstract byte[] GetPixelData();

        // Replaces every pixel; the array holds Width * Height pixels row by row, top row first.
        public abstract void SetPixelData(byte[] sourceData);

        // Copies a region of one bitmap into a region of the same size in another with the same pixel layout.
        public static void Copy(BitmapContent sourceBitmap, Rectangle sourceRegion, BitmapContent destinationBitmap,
            Rectangle destinationRegion)
        {
            if (sourceBitmap == null)
            {
                throw new ArgumentNullException(nameof(sourceBitmap));
            }
            if (destinationBitmap == null)
            {
                throw new ArgumentNullException(nameof(destinationBitmap));
            }
            if (sourceRegion.Width != destinationRegion.Width || sourceRegion.Height != destinationRegion.Height)
            {
                throw new NotSupportedException("Bitmap regions must be of the same size (no scaling).");
            }
            if (sourceBitmap.BytesPerPixel != destinationBitmap.BytesPerPixel)
            {
                throw new NotSupportedException("Bitmaps must have the same pixel format.");
            }
            CheckRegion(sourceBitmap, sourceRegion, nameof(sourceRegion));
            CheckRegion(destinationBitmap, destinationRegion, nameof(destinationRegion));

            int bytesPerPixel = sourceBitmap.BytesPerPixel;
            int rowBytes = sourceRegion.Width * bytesPerPixel;
            Span<byte> source = sourceBitmap.PixelBytes();
            Span<byte> destination = destinationBitmap.PixelBytes();

            for (int row = 0; row < sourceRegion.Height; row++)
            {
                int from = ((sourceRegion.Y + row) * sourceBitmap.Width + sourceRegion.X) * bytesPerPixel;
                int to = ((destinationRegion.Y + row) * destinationBitmap.Width + destinationRegion.X) * bytesPerPixel;
                source.Slice(from, rowBytes).CopyTo(destination.Slice(to, rowBytes));
            }
        }

        internal abstract int BytesPerPixel { get; }

        // The bitmap's own pixel storage, seen as bytes.
        internal abstract Span<byte> PixelBytes();

        // Whether the pixel shows nothing (fully transparent), for cropping.
        internal abstract bool IsBlank(int x, int y);

        // A new bitmap of the same pixel type, every pixel zero.
        internal abstract BitmapContent CreateBlank(int width, int height);

        private static void CheckRegion(BitmapContent bitmap, Rectangle region, string name)
        {
            if (region.X < 0 || region.Y < 0 || region.Width < 0 || region.Height < 0
                || region.Right > bitmap.Width || region.Bottom > bitmap.Height)
            {
                throw new ArgumentOutOfRangeException(name, $"Region {region} lies outside the {bitmap.Width}x{bitmap.Height} bitmap.");
            }
        }
    }
}
