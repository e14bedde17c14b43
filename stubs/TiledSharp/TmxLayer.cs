// Replacement for TiledSharp, written for Final Days from the game's calls: a tile layer and its
// tiles, decoded from any of Tiled's layer data forms (XML <tile>, CSV, base64 plain/zlib/gzip).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace TiledSharp
{
    /// <summary>
    /// One cell of a tile layer (or the tile of a tile object). Gid is the global tile id with Tiled's
    /// flip bits removed (0 = empty); the bits are kept in the three flip flags.
    /// </summary>
    public class TmxLayerTile
    {
        private const uint FlipHorizontalBit = 0x80000000;
        private const uint FlipVerticalBit = 0x40000000;
        private const uint FlipDiagonalBit = 0x20000000;
        private const uint GidMask = 0x0FFFFFFF; // the top four bits are flags (the fourth: hexagonal rotation)

        public int Gid { get; }
        public int X { get; }
        public int Y { get; }
        public bool HorizontalFlip { get; }
        public bool VerticalFlip { get; }
        public bool DiagonalFlip { get; }

        public TmxLayerTile(uint rawGid, int x, int y)
        {
            Gid = (int)(rawGid & GidMask);
            X = x;
            Y = y;
            HorizontalFlip = (rawGid & FlipHorizontalBit) != 0;
            VerticalFlip = (rawGid & FlipVerticalBit) != 0;
            DiagonalFlip = (rawGid & FlipDiagonalBit) != 0;
        }
    }

    /// <summary>
    /// A tile layer (&lt;layer&gt;): Tiles holds width x height cells in row order (index = y * width + x).
    /// </summary>
    public class TmxLayer : ITmxElement
    {
        public string Name { get; }
        public bool Visible { get; }
        public PropertyDict Properties { get; }
        public List<TmxLayerTile> Tiles { get; }

        internal TmxLayer(XElement element, int mapWidth, int mapHeight)
        {
            Name = TmxXml.String(element, "name", "");
            Visible = TmxXml.Bool(element, "visible", true);
            Properties = new PropertyDict(element);

            int width = TmxXml.Int(element, "width", mapWidth);
            int height = TmxXml.Int(element, "height", mapHeight);
            XElement data = element.Element("data")
                ?? throw new InvalidDataException("Layer '" + Name + "' has no <data>.");

            List<uint> gids = ReadGids(data);
            if (gids.Count != width * height)
                throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                    "Layer '{0}' holds {1} tiles; {2}x{3} expected.", Name, gids.Count, width, height));

            Tiles = new List<TmxLayerTile>(gids.Count);
            for (int i = 0; i < gids.Count; i++)
                Tiles.Add(new TmxLayerTile(gids[i], i % width, i / width));
        }

        private List<uint> ReadGids(XElement data)
        {
            if (data.Element("chunk") != null)
                throw new NotSupportedException("Layer '" + Name + "' is from an infinite map (chunks); save the map with a fixed size.");

            string encoding = TmxXml.String(data, "encoding");
            string compression = TmxXml.String(data, "compression");
            var gids = new List<uint>();

            switch (encoding)
            {
                case null:
                    foreach (XElement tile in data.Elements("tile"))
                        gids.Add(ParseGid((string)tile.Attribute("gid") ?? "0"));
                    break;

                case "csv":
                    foreach (string item in data.Value.Split(new[] { ',', '\n', '\r', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                        gids.Add(ParseGid(item));
                    break;

                case "base64":
                    byte[] bytes = Decompress(Convert.FromBase64String(data.Value.Trim()), compression);
                    if (bytes.Length % 4 != 0)
                        throw new InvalidDataException("Layer '" + Name + "' data is not a whole number of 32-bit tile ids.");
                    for (int i = 0; i < bytes.Length; i += 4)
                        gids.Add((uint)(bytes[i] | bytes[i + 1] << 8 | bytes[i + 2] << 16 | bytes[i + 3] << 24));
                    break;

                default:
                    throw new NotSupportedException("Layer '" + Name + "' has unknown data encoding '" + encoding + "'.");
            }
            return gids;
        }

        private static uint ParseGid(string text)
        {
            return uint.Parse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        private byte[] Decompress(byte[] bytes, string compression)
        {
            if (string.IsNullOrEmpty(compression))
                return bytes;

            Stream source = new MemoryStream(bytes);
            switch (compression)
            {
                case "zlib":
                    source = new ZLibStream(source, CompressionMode.Decompress);
                    break;
                case "gzip":
                    source = new GZipStream(source, CompressionMode.Decompress);
                    break;
                default:
                    throw new NotSupportedException("Layer '" + Name + "' uses unsupported compression '" + compression + "' (use zlib, gzip or none).");
            }

            using (source)
            using (var result = new MemoryStream())
            {
                source.CopyTo(result);
                return result.ToArray();
            }
        }
    }
}
