/*
 * Maps layer numbers to sprite frames for one composed sprite. Add throws on a duplicate layer and
 * the indexer throws on a missing one, so callers check Contains first.
 */
using System.Collections.Generic;

namespace FinalDays.Client.Graphics
{
    public class SpriteLayers
    {
        private readonly Dictionary<int, SpriteFrame> _layerSprites = new Dictionary<int, SpriteFrame>();

        public SpriteFrame this[int layer]
        {
            get { return _layerSprites[layer]; }
        }

        public Dictionary<int, SpriteFrame> Sprites { get { return _layerSprites; } }

        public void Add(int layer, SpriteFrame sprite)
        {
            _layerSprites.Add(layer, sprite);
        }

        public bool Contains(int layer)
        {
            return _layerSprites.ContainsKey(layer);
        }
    }
}
