/*
 * Decodes an image stream into RGBA bytes, premultiplies each pixel's color channels by its alpha,
 * and returns the bytes with the image size as a RawTexture.
 */
using System.IO;
using StbImageSharp;

namespace FinalDays.Client.Graphics
{
    public static class RawTextureReader
    {
        /// <summary>
        /// Reads the raw texture.
        /// </summary>
        /// <param name="stream">The stream.</param>
        public static RawTexture ReadRawTexture(Stream stream)
        {
            // Decoded to RGBA, then premultiplied as WIC's Format32bppPRGBA was
            ImageResult image = ImageResult.FromStream(stream, ColorComponents.RedGreenBlueAlpha);
            var width = image.Width;
            var height = image.Height;
            var data = image.Data;
            for (var i = 0; i < data.Length; i += 4)
            {
                var alpha = data[i + 3];
                // Adding 127 before dividing by 255 rounds to nearest; e.g. red 200 at alpha 128
                // gives (25600 + 127) / 255 = 100.
                data[i] = (byte)((data[i] * alpha + 127) / 255);
                data[i + 1] = (byte)((data[i + 1] * alpha + 127) / 255);
                data[i + 2] = (byte)((data[i + 2] * alpha + 127) / 255);
            }
            return new RawTexture(width, height, data);
        }
    }
}
