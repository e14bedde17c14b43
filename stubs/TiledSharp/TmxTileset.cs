// Replacement for TiledSharp, written for Final Days from the game's calls: a tileset, written in the
// map or in an external .tsx file (whose path is taken relative to the map file).
using System.IO;
using System.Xml.Linq;

namespace TiledSharp
{
    /// <summary>
    /// The image of a tileset. Source is the path as written, joined to the folder of the file that names it.
    /// </summary>
    public class TmxImage
    {
        public string Source { get; }
        public int Width { get; }
        public int Height { get; }

        internal TmxImage(XElement element, string folder)
        {
            string source = TmxXml.String(element, "source", "");
            Source = source.Length == 0 ? source : Path.Combine(folder, source);
            Width = TmxXml.Int(element, "width");
            Height = TmxXml.Int(element, "height");
        }
    }

    /// <summary>
    /// A tileset (&lt;tileset&gt;): its tiles have global ids FirstGid ... FirstGid + TileCount - 1.
    /// </summary>
    public class TmxTileset : ITmxElement
    {
        public int FirstGid { get; }
        public string Name { get; }
        public int TileWidth { get; }
        public int TileHeight { get; }
        public int TileCount { get; }
        public int Columns { get; }
        public TmxImage Image { get; }
        public PropertyDict Properties { get; }

        internal TmxTileset(XElement element, string mapFolder)
        {
            FirstGid = TmxXml.Int(element, "firstgid", 1);

            // An external tileset keeps only firstgid and source in the map; the rest is in the .tsx file.
            string folder = mapFolder;
            string source = TmxXml.String(element, "source");
            if (source != null)
            {
                string path = Path.Combine(mapFolder, source);
                element = XDocument.Load(path).Root;
                folder = Path.GetDirectoryName(Path.GetFullPath(path));
            }

            Name = TmxXml.String(element, "name", "");
            TileWidth = TmxXml.Int(element, "tilewidth");
            TileHeight = TmxXml.Int(element, "tileheight");
            TileCount = TmxXml.Int(element, "tilecount");
            Columns = TmxXml.Int(element, "columns");
            XElement image = element.Element("image");
            Image = image == null ? null : new TmxImage(image, folder);
            Properties = new PropertyDict(element);
        }
    }
}
