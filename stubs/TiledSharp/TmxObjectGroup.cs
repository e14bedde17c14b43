// Replacement for TiledSharp, written for Final Days from the game's calls: object groups
// (<objectgroup>) and their objects (rectangles, ellipses, points, polygons, polylines, text, tiles).
using System.Collections.Generic;
using System.Xml.Linq;

namespace TiledSharp
{
    public enum TmxObjectType
    {
        Basic,
        Point,
        Ellipse,
        Polygon,
        Polyline,
        Text,
        Tile
    }

    /// <summary>
    /// An object of an object group. X, Y, Width and Height are in map pixels; for a tile object
    /// (X, Y) is its bottom-left corner, as Tiled writes it. Rotation is in degrees, clockwise.
    /// </summary>
    public class TmxObject : ITmxElement
    {
        public int Id { get; }
        public string Name { get; }
        public string Type { get; }
        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
        public double Rotation { get; }
        public bool Visible { get; }
        public TmxObjectType ObjectType { get; }

        /// <summary>The tile shown by a tile object (from its gid attribute); null for other objects.</summary>
        public TmxLayerTile Tile { get; }

        public PropertyDict Properties { get; }

        internal TmxObject(XElement element, IEnumerable<TmxTileset> tilesets)
        {
            Id = TmxXml.Int(element, "id");
            Name = TmxXml.String(element, "name", "");
            Type = TmxXml.String(element, "type") ?? TmxXml.String(element, "class", ""); // Tiled 1.9+ writes "class"
            X = TmxXml.Double(element, "x");
            Y = TmxXml.Double(element, "y");
            Width = TmxXml.Double(element, "width");
            Height = TmxXml.Double(element, "height");
            Rotation = TmxXml.Double(element, "rotation");
            Visible = TmxXml.Bool(element, "visible", true);
            Properties = new PropertyDict(element);

            string gid = TmxXml.String(element, "gid");
            if (gid != null)
            {
                ObjectType = TmxObjectType.Tile;
                Tile = new TmxLayerTile(uint.Parse(gid.Trim(), System.Globalization.CultureInfo.InvariantCulture), 0, 0);

                // A tile object without a size is drawn at its tileset's tile size.
                TmxTileset tileset = FindTileset(tilesets, Tile.Gid);
                if (element.Attribute("width") == null && tileset != null)
                    Width = tileset.TileWidth;
                if (element.Attribute("height") == null && tileset != null)
                    Height = tileset.TileHeight;
            }
            else if (element.Element("ellipse") != null)
                ObjectType = TmxObjectType.Ellipse;
            else if (element.Element("point") != null)
                ObjectType = TmxObjectType.Point;
            else if (element.Element("polygon") != null)
                ObjectType = TmxObjectType.Polygon;
            else if (element.Element("polyline") != null)
                ObjectType = TmxObjectType.Polyline;
            else if (element.Element("text") != null)
                ObjectType = TmxObjectType.Text;
            else
                ObjectType = TmxObjectType.Basic;
        }

        private static TmxTileset FindTileset(IEnumerable<TmxTileset> tilesets, int gid)
        {
            TmxTileset found = null;
            foreach (TmxTileset tileset in tilesets)
            {
                if (tileset.FirstGid <= gid && (found == null || tileset.FirstGid > found.FirstGid))
                    found = tileset;
            }
            return found;
        }
    }

    /// <summary>
    /// An object layer (&lt;objectgroup&gt;) and its objects in file order.
    /// </summary>
    public class TmxObjectGroup : ITmxElement
    {
        public string Name { get; }
        public bool Visible { get; }
        public PropertyDict Properties { get; }
        public TmxList<TmxObject> Objects { get; }

        internal TmxObjectGroup(XElement element, IEnumerable<TmxTileset> tilesets)
        {
            Name = TmxXml.String(element, "name", "");
            Visible = TmxXml.Bool(element, "visible", true);
            Properties = new PropertyDict(element);
            Objects = new TmxList<TmxObject>();
            foreach (XElement obj in element.Elements("object"))
                Objects.Add(new TmxObject(obj, tilesets));
        }
    }
}
