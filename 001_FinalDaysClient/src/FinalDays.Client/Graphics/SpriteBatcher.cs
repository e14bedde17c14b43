/*
 * Queues sprite draws into a growable pool of reusable SpriteBatchItem objects and can sort the
 * queued range. Draw then renders the whole queue inside one deferred SpriteBatch Begin/End and
 * resets the count. Items outlive a Draw and are overwritten by later Adds, so the pool only grows
 * to the largest batch seen.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics
{
    internal class SpriteBatcher
    {
        /// <summary>
        /// Number of pool entries in use for the current batch; entries at or beyond it are idle.
        /// </summary>
        private int _batchCount;
        private readonly List<SpriteBatchItem> _batchPool = new List<SpriteBatchItem>();

        public void Add(SpriteFrame sprite, Vector2 position, Vector2? origin = null, float rotation = 0.0f, Vector2? scale = null, Color? color = null, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0.0f)
        {
            CreateSpriteBatchItem().Set(sprite, position, origin, rotation, scale, color, effects, layerDepth);
        }

        public void Add(SpriteSheet spriteSheet, string spriteName, Vector2 position, Vector2? origin = null, float rotation = 0.0f, Vector2? scale = null, Color[] colors = null, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0.0f)
        {
            // The named sprite's layers are looked up when it is queued, and are then queued like
            // any other layered sprite.
            Add(spriteSheet.GetLayersFor(spriteName), position, origin, rotation, scale, colors, effects, layerDepth);
        }

        public void Add(SpriteLayers spriteLayers, Vector2 position, Vector2? origin = null, float rotation = 0.0f, Vector2? scale = null, Color[] colors = null, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0.0f)
        {
            CreateSpriteBatchItem().Set(spriteLayers, position, origin, rotation, scale, colors, effects, layerDepth);
        }

        private SpriteBatchItem CreateSpriteBatchItem()
        {
            var item = _batchCount;
            ++_batchCount;
            // The pool grows by one only when every existing item is in use, so the index is
            // always valid after this.
            if (_batchCount > _batchPool.Count)
            {
                _batchPool.Add(new SpriteBatchItem());
            }
            var sbi = _batchPool[item];
            // BatchIndex records queue order and breaks ties in SpriteBatchItem.CompareTo.
            sbi.BatchIndex = item;
            return sbi;
        }

        public void Sort(IComparer<SpriteBatchItem> comparer = null)
        {
            // Only the queued range is sorted; a null comparer falls back to CompareTo.
            _batchPool.Sort(0, _batchCount, comparer);
        }

        public void Draw(SpriteBatch spriteBatch, BlendState blendState = null, SamplerState samplerState = null, DepthStencilState depthStencilState = null, RasterizerState rasterizerState = null, Effect effect = null, Matrix? transformMatrix = null)
        {
            if (_batchCount <= 0)
            {
                return;
            }

            // Deferred mode keeps submission order, so any reordering must be done with Sort
            // before Draw.
            spriteBatch.Begin(SpriteSortMode.Deferred, blendState, samplerState, depthStencilState, rasterizerState, effect, transformMatrix);
            for (var i = 0; i < _batchCount; ++i)
            {
                _batchPool[i].Draw(spriteBatch);
            }
            spriteBatch.End();

            // The queue is emptied without freeing the items.
            _batchCount = 0;
        }
    }
}
