using System;
using System.Linq.Expressions;
using System.Reflection;
using FinalDays.Client.Graphics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client
{
    /// <summary>
    /// Draws sprite-sheet frames and layered sprites with a SpriteBatch. The quad of the last frame drawn can be copied
    /// out and submitted again later with SpriteBatch.Draw(texture, vertices, depth), which saves recomputing splats
    /// that no longer change.
    /// </summary>
    public static class SpriteRender
    {
        private static SpriteFrame _lastSprite;
        private static Vector2 _lastPosition;
        private static Vector2 _lastOrigin;
        private static float _lastRotation;
        private static Vector2 _lastScale;
        private static Color _lastColor;
        private static SpriteEffects _lastEffects;

        /// <summary>
        /// Draws the frame at the position; origin defaults to the frame's pivot, scale to 1 and colour to white.
        /// </summary>
        public static void Draw(SpriteBatch spriteBatch, SpriteFrame sprite, Vector2? position = null,
            Vector2? origin = null, float rotation = 0, Vector2? scale = null, Color? color = null,
            SpriteEffects effects = SpriteEffects.None, float depth = 0)
        {
            _lastSprite = sprite;
            _lastPosition = position ?? Vector2.Zero;
            _lastOrigin = origin ?? sprite.Origin;
            _lastRotation = rotation;
            _lastScale = scale ?? Vector2.One;
            _lastColor = color ?? Color.White;
            _lastEffects = effects;

            spriteBatch.Draw(sprite.Texture, _lastPosition, sprite.SourceRectangle, _lastColor, rotation, _lastOrigin,
                _lastScale, effects, depth);
        }

        /// <summary>
        /// Draws each layer of the sprite in layer order, tinted by the colour of the same index (white where there is
        /// none), all faded by alpha.
        /// </summary>
        public static void Draw(SpriteBatch spriteBatch, SpriteLayers sprite, Vector2? position = null,
            Vector2? origin = null, float rotation = 0, Vector2? scale = null, Color[] torsoColors = null,
            SpriteEffects effects = SpriteEffects.None, float depth = 0, float alpha = 1)
        {
            for (int layer = 0, drawn = 0; drawn < sprite.Sprites.Count; layer++)
            {
                if (!sprite.Contains(layer))
                {
                    continue;
                }

                Color color = torsoColors != null && layer < torsoColors.Length ? torsoColors[layer] : Color.White;
                Draw(spriteBatch, sprite[layer], position, origin, rotation, scale, color * alpha, effects, depth);
                drawn++;
            }
        }

        /// <summary>
        /// Copies the four corners (top left, top right, bottom left, bottom right) of the last frame drawn.
        /// </summary>
        public static void CopyLastDrawnVerticesInto(VertexPositionColorTexture[] vertices)
        {
            SetVertices(vertices, _lastSprite, _lastPosition, _lastOrigin, _lastRotation, _lastScale, _lastColor,
                _lastEffects);
        }

        /// <summary>
        /// Sets the four corners (top left, top right, bottom left, bottom right) of the frame drawn as Draw would.
        /// </summary>
        public static void SetVertices(VertexPositionColorTexture[] vertices, SpriteFrame sprite, Vector2 position,
            Vector2? origin, float angle, Vector2 scale, Color color, SpriteEffects effects = SpriteEffects.None)
        {
            Vector2 offset = -(origin ?? sprite.Origin) * scale;
            float width = sprite.SourceRectangle.Width * scale.X;
            float height = sprite.SourceRectangle.Height * scale.Y;
            Vector2 texCoordTL = sprite.SourceTextureCoordTL;
            Vector2 texCoordBR = sprite.SourceTextureCoordBR;
            if ((effects & SpriteEffects.FlipHorizontally) != 0)
            {
                (texCoordTL.X, texCoordBR.X) = (texCoordBR.X, texCoordTL.X);
            }

            if ((effects & SpriteEffects.FlipVertically) != 0)
            {
                (texCoordTL.Y, texCoordBR.Y) = (texCoordBR.Y, texCoordTL.Y);
            }

            float sin = MathF.Sin(angle);
            float cos = MathF.Cos(angle);
            SetVertex(ref vertices[0], position, offset.X, offset.Y, sin, cos, color, texCoordTL.X, texCoordTL.Y);
            SetVertex(ref vertices[1], position, offset.X + width, offset.Y, sin, cos, color, texCoordBR.X, texCoordTL.Y);
            SetVertex(ref vertices[2], position, offset.X, offset.Y + height, sin, cos, color, texCoordTL.X, texCoordBR.Y);
            SetVertex(ref vertices[3], position, offset.X + width, offset.Y + height, sin, cos, color, texCoordBR.X,
                texCoordBR.Y);
        }

        private static void SetVertex(ref VertexPositionColorTexture vertex, Vector2 position, float x, float y,
            float sin, float cos, Color color, float u, float v)
        {
            vertex.Position = new Vector3(position.X + x * cos - y * sin, position.Y + x * sin + y * cos, 0);
            vertex.Color = color;
            vertex.TextureCoordinate = new Vector2(u, v);
        }
    }

    public static class SpriteBatchQuadExtensions
    {
        private static readonly Action<SpriteBatch, Texture2D, VertexPositionColorTexture[], float> AddQuad = CreateAddQuad();

        /// <summary>
        /// Adds a textured quad, its corners given as top left, top right, bottom left, bottom right (as SpriteRender
        /// sets them), to the batch between Begin and End like any other sprite.
        /// </summary>
        public static void Draw(this SpriteBatch spriteBatch, Texture2D texture, VertexPositionColorTexture[] vertices,
            float depth)
        {
            AddQuad(spriteBatch, texture, vertices, depth);
        }

        /// <summary>
        /// MonoGame 3.8 has no public call for this: the quad is written into a new item of the batch's own
        /// SpriteBatcher (internal members, read once by reflection).
        /// </summary>
        private static Action<SpriteBatch, Texture2D, VertexPositionColorTexture[], float> CreateAddQuad()
        {
            const BindingFlags instance = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            FieldInfo batcherField = typeof(SpriteBatch).GetField("_batcher", instance);
            MethodInfo createItem = batcherField.FieldType.GetMethod("CreateBatchItem", instance);
            Type itemType = createItem.ReturnType;

            ParameterExpression spriteBatch = Expression.Parameter(typeof(SpriteBatch));
            ParameterExpression texture = Expression.Parameter(typeof(Texture2D));
            ParameterExpression vertices = Expression.Parameter(typeof(VertexPositionColorTexture[]));
            ParameterExpression depth = Expression.Parameter(typeof(float));
            ParameterExpression item = Expression.Variable(itemType);
            BlockExpression body = Expression.Block(new[] { item },
                Expression.Assign(item, Expression.Call(Expression.Field(spriteBatch, batcherField), createItem)),
                Expression.Assign(Expression.Field(item, "Texture"), texture),
                Expression.Assign(Expression.Field(item, "SortKey"), depth),
                Expression.Assign(Expression.Field(item, "vertexTL"), Expression.ArrayIndex(vertices, Expression.Constant(0))),
                Expression.Assign(Expression.Field(item, "vertexTR"), Expression.ArrayIndex(vertices, Expression.Constant(1))),
                Expression.Assign(Expression.Field(item, "vertexBL"), Expression.ArrayIndex(vertices, Expression.Constant(2))),
                Expression.Assign(Expression.Field(item, "vertexBR"), Expression.ArrayIndex(vertices, Expression.Constant(3))));
            return Expression.Lambda<Action<SpriteBatch, Texture2D, VertexPositionColorTexture[], float>>(body,
                spriteBatch, texture, vertices, depth).Compile();
        }
    }
}
