using System.IO;
using SharpDX.WIC;
using PixelFormat = SharpDX.WIC.PixelFormat;

namespace FinalDays.Client.Graphics
{
    public static class RawTextureReader
    {
        private static ImagingFactory _factory;

        /// <summary>
        /// Reads the raw texture.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public static RawTexture ReadRawTexture(Stream stream)
        {
            if (_factory == null)
            {
                _factory = new ImagingFactory();
            }
            using (BitmapDecoder decoder = new BitmapDecoder(_factory, stream, DecodeOptions.CacheOnDemand))
            using (BitmapFrameDecode frame = decoder.GetFrame(0))
            using (FormatConverter converter = new FormatConverter(_factory))
            {
                converter.Initialize(frame, PixelFormat.Format32bppPRGBA);
                var width = converter.Size.Width;
                var height = converter.Size.Height;
                var dataSize = width * height * 4;
                var data = new byte[dataSize];
                converter.CopyPixels(data, width * 4);
                return new RawTexture(width, height, data);
            }
        }
    }
}
