/*
 * Holds one queued sprite draw and is reused from a pool. Set records either a single frame with
 * one tint or a layered sprite with per-layer colors, and clears the other kind. Draw passes the
 * stored values to the matching SpriteRender.Draw overload. CompareTo orders items by depth and
 * then by queue order.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Graphics
{
    internal class SpriteBatchItem : IComparable<SpriteBatchItem>
    {
        public int BatchIndex { get; set; }

        private SpriteFrame SpriteFrame { get; set; }

        private SpriteLayers SpriteLayers { get; set; }

        private Vector2 Position { get; set; }

        private Vector2? Origin { get; set; }

        private float Rotation { get; set; }

        private Vector2 Scale { get; set; }

        private Color Color { get; set; }

        private Color[] Colors { get; set; }

        private SpriteEffects Effects { get; set; }

        private float LayerDepth { get; set; }

        public void Set(SpriteFrame sprite, Vector2 position, Vector2? origin = null, float rotation = 0.0f, Vector2? scale = null, Color? color = null, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0.0f)
        {
            SpriteFrame = sprite;
            SpriteLayers = null;

            Position = position;
            Origin = origin;
            Rotation = rotation;
            // A missing scale defaults to no scaling and a missing color to white, which leaves
            // the frame untinted.
            Scale = scale ?? Vector2.One;
            Color = color ?? Color.White;
            Colors = null;
            Effects = effects;
            LayerDepth = layerDepth;
        }

        public void Set(SpriteLayers spriteLayers, Vector2 position, Vector2? origin = null, float rotation = 0, Vector2? scale = null, Color[] colors = null, SpriteEffects effects = SpriteEffects.None, float layerDepth = 0)
        {
            // SpriteFrame must be cleared because items are reused and Draw takes the single-frame
            // path whenever it is non-null.
            SpriteFrame = null;
            SpriteLayers = spriteLayers;

            Position = position;
            Origin = origin;
            Rotation = rotation;
            Scale = scale ?? Vector2.One;
            // Colors may stay null. Color is not reset here and keeps its old value, but the
            // layered branch of Draw does not read it.
            Colors = colors;
            Effects = effects;
            LayerDepth = layerDepth;
        }

        public void Draw(SpriteBatch spriteBatch)
        {
            if (SpriteFrame != null)
            {
                SpriteRender.Draw(spriteBatch, SpriteFrame, Position, Origin, Rotation, Scale, Color, Effects);
            }
            else
            {
                SpriteRender.Draw(spriteBatch, SpriteLayers, Position, Origin, Rotation, Scale, Colors, Effects);
            }
        }

        public int CompareTo(SpriteBatchItem other)
        {
            // Sorting is descending: higher LayerDepth comes first, and at equal depth the
            // later-queued item (higher BatchIndex) comes first; e.g. depth 0.5 sorts ahead of
            // 0.2.
            if (LayerDepth > other.LayerDepth) return -1;
            if (LayerDepth < other.LayerDepth) return 1;
            if (BatchIndex > other.BatchIndex) return -1;
            if (BatchIndex < other.BatchIndex) return 1;
            return 0;
        }
    }
}
