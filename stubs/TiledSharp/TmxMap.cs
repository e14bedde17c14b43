// Replacement for TiledSharp, written for Final Days from the game's calls: the map (<map> of a .tmx
// file) with its size, tilesets, tile layers, object groups and properties.
using System;
using System.IO;
using System.Xml.Linq;

namespace TiledSharp
{
    public enum OrientationType
    {
        Unknown,
        Orthogonal,
        Isometric,
        Staggered,
        Hexagonal
    }

    /// <summary>
    /// A Tiled map read from a .tmx file. Layers inside &lt;group&gt; elements are listed with the others,
    /// in file order; image layers are skipped.
    /// </summary>
    public class TmxMap
    {
        public string Version { get; }
        public OrientationType Orientation { get; }
        public int Width { get; }
        public int Height { get; }
        public int TileWidth { get; }
        public int TileHeight { get; }

        /// <summary>The backgroundcolor attribute; transparent black when the map has none.</summary>
        public TmxColor BackgroundColor { get; }

        public TmxList<TmxTileset> Tilesets { get; } = new TmxList<TmxTileset>();
        public TmxList<TmxLayer> Layers { get; } = new TmxList<TmxLayer>();
        public TmxList<TmxObjectGroup> ObjectGroups { get; } = new TmxList<TmxObjectGroup>();
        public PropertyDict Properties { get; }

        public TmxMap(string filename)
        {
            XElement map = XDocument.Load(filename).Root;
            if (map == null || map.Name != "map")
                throw new InvalidDataException("'" + filename + "' is not a Tiled map (no <map> root).");
            if (TmxXml.Bool(map, "infinite", false))
                throw new NotSupportedException("'" + filename + "' is an infinite map; save it with a fixed size.");

            Version = TmxXml.String(map, "version", "");
            Orientation = ParseOrientation(TmxXml.String(map, "orientation", ""));
            Width = TmxXml.Int(map, "width");
            Height = TmxXml.Int(map, "height");
            TileWidth = TmxXml.Int(map, "tilewidth");
            TileHeight = TmxXml.Int(map, "tileheight");
            string background = TmxXml.String(map, "backgroundcolor");
            BackgroundColor = background == null ? new TmxColor(0, 0, 0, 0) : TmxColor.Parse(background);
            Properties = new PropertyDict(map);

            string folder = Path.GetDirectoryName(Path.GetFullPath(filename));
            foreach (XElement tileset in map.Elements("tileset"))
                Tilesets.Add(new TmxTileset(tileset, folder));

            ReadLayers(map);
        }

        private void ReadLayers(XElement parent)
        {
            foreach (XElement element in parent.Elements())
            {
                switch (element.Name.LocalName)
                {
                    case "layer":
                        Layers.Add(new TmxLayer(element, Width, Height));
                        break;
                    case "objectgroup":
                        ObjectGroups.Add(new TmxObjectGroup(element, Tilesets));
                        break;
                    case "group":
                        ReadLayers(element);
                        break;
                }
            }
        }

        private static OrientationType ParseOrientation(string text)
        {
            switch (text.ToLowerInvariant())
            {
                case "orthogonal": return OrientationType.Orthogonal;
                case "isometric": return OrientationType.Isometric;
                case "staggered": return OrientationType.Staggered;
                case "hexagonal": return OrientationType.Hexagonal;
                default: return OrientationType.Unknown;
            }
        }
    }
}
