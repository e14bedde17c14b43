// Replacement for part of MonoGame.Framework.Content.Pipeline, written for Final Days from the game's calls:
// a bitmap of one pixel type (Color for DynamicFont), with pixel access and raw byte import/export in the
// layout Texture2D.SetData expects.

using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Microsoft.Xna.Framework;

namespace Microsoft.Xna.Framework.Content.Pipeline.Graphics
{
    public class PixelBitmapContent<T> : BitmapContent where T : unmanaged
    {
        private readonly T[] _pixels;

        public PixelBitmapContent(int width, int height)
            : base(width, height)
        {
            _pixels = new T[width * height];
        }

        public T GetPixel(int x, int y)
        {
            return _pixels[IndexOf(x, y)];
        }

        public void SetPixel(int x, int y, T value)
        {
            _pixels[IndexOf(x, y)] = value;
        }

        public override byte[] GetPixelData()
        {
            return PixelBytes().ToArray();
        }

        public override void SetPixelData(byte[] sourceData)
        {
            if (sourceData == null)
            {
                throw new ArgumentNullException(nameof(sourceData));
            }

            Span<byte> pixels = PixelBytes();
            if (sourceData.Length != pixels.Length)
            {
                throw new ArgumentException(
                    $"Expected {pixels.Length} bytes for a {Width}x{Height} bitmap, got {sourceData.Length}.",
                    nameof(sourceData));
            }

            sourceData.CopyTo(pixels);
        }

        internal override int BytesPerPixel => Unsafe.SizeOf<T>();

        internal override Span<byte> PixelBytes()
        {
            return MemoryMarshal.AsBytes(_pixels.AsSpan());
        }

        internal override bool IsBlank(int x, int y)
        {
            T pixel = _pixels[IndexOf(x, y)];

            if (typeof(T) == typeof(Color))
            {
                return Unsafe.As<T, Color>(ref pixel).A == 0;
            }

            foreach (byte b in MemoryMarshal.AsBytes(MemoryMarshal.CreateSpan(ref pixel, 1)))
            {
                if (b != 0)
                {
                    return false;
                }
            }
            return true;
        }

        internal override BitmapContent CreateBlank(int width, int height)
        {
            return new PixelBitmapContent<T>(width, height);
        }

        private int IndexOf(int x, int y)
        {
            if ((uint) x >= (uint) Width || (uint) y >= (uint) Height)
            {
                throw new ArgumentOutOfRangeException(x >= 0 && x < Width ? nameof(y) : nameof(x));
            }
            return y * Width + x;
        }
    }
}
