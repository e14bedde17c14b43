using System.Collections.Generic;

namespace FinalDays.Client.Graphics
{
    /// <summary>
    ///     Named sprite frames; a layered sprite "name" is stored as "name#0", "name#1", ...
    /// </summary>
    public class SpriteSheet
    {
        private const char LayerSeparator = '#';

        private readonly Dictionary<string, SpriteFrame> _frames = new Dictionary<string, SpriteFrame>();
        private readonly Dictionary<string, SpriteLayers> _layers = new Dictionary<string, SpriteLayers>();

        public SpriteFrame this[string name]
        {
            get { return _frames[name]; }
        }

        public void Add(string name, SpriteFrame frame)
        {
            _frames.Add(name, frame);

            int separator = name.LastIndexOf(LayerSeparator);
            if (separator >= 0 && int.TryParse(name.Substring(separator + 1), out int layer))
            {
                string baseName = name.Substring(0, separator);
                if (!_layers.TryGetValue(baseName, out SpriteLayers layers))
                {
                    layers = new SpriteLayers();
                    _layers.Add(baseName, layers);
                }
                layers.Add(layer, frame);
            }
        }

        /// <summary>
        ///     The layers of a sprite; throws when it has none.
        /// </summary>
        public SpriteLayers GetLayersFor(string name)
        {
            SpriteLayers layers = FindLayersFor(name);
            if (layers == null)
            {
                throw new KeyNotFoundException("Sprite \"" + name + "\" has no layers in the sprite sheet.");
            }
            return layers;
        }

        /// <summary>
        ///     The layers of a sprite, or null when it has none.
        /// </summary>
        public SpriteLayers FindLayersFor(string name)
        {
            _layers.TryGetValue(name, out SpriteLayers layers);
            return layers;
        }
    }
}
