// Replacement for TiledSharp, written for Final Days from the game's calls: the collection types
// (TmxList<T>, reached by index and by name, and PropertyDict, the string-to-string custom properties).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml.Linq;

namespace TiledSharp
{
    /// <summary>
    /// An element of a map that has a name (layer, object group, object, tileset).
    /// </summary>
    public interface ITmxElement
    {
        string Name { get; }
    }

    /// <summary>
    /// An ordered list of map elements, read by index or by name. Names need not be unique:
    /// the name indexer returns the first element with that name.
    /// </summary>
    public class TmxList<T> : Collection<T> where T : ITmxElement
    {
        public T this[string name]
        {
            get
            {
                foreach (T item in this)
                {
                    if (item.Name == name)
                        return item;
                }
                throw new KeyNotFoundException("No element named '" + name + "' in the map.");
            }
        }

        public bool Contains(string name)
        {
            foreach (T item in this)
            {
                if (item.Name == name)
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Custom properties of a map, layer, object group, object or tileset, by name.
    /// </summary>
    public class PropertyDict : Dictionary<string, string>
    {
        public PropertyDict()
        {
        }

        /// <summary>
        /// Reads the &lt;properties&gt; child of an element (absent: empty). Each &lt;property name value&gt;
        /// gives one entry; a multi-line string property keeps its text in the element body.
        /// </summary>
        internal PropertyDict(XElement owner)
        {
            XElement properties = owner?.Element("properties");
            if (properties == null)
                return;

            foreach (XElement property in properties.Elements("property"))
            {
                string name = (string)property.Attribute("name");
                if (name == null)
                    continue;
                string value = (string)property.Attribute("value") ?? property.Value;
                this[name] = value;
            }
        }
    }
}
