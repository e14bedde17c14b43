using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Common.Graphics
{
    /// <summary>
    /// Batches coloured lines and triangles and draws them with a vertex-coloured BasicEffect. Begin() without matrices
    /// draws in screen pixels of the current viewport.
    /// </summary>
    public class PrimitiveBatch : IDisposable
    {
        private const int CircleSegments = 32;
        private const int MaxVertices = 3000;

        private static readonly RasterizerState CullNoneScissorTest = new RasterizerState
        {
            CullMode = CullMode.None,
            ScissorTestEnable = true
        };

        private readonly GraphicsDevice _graphicsDevice;
        private readonly BasicEffect _basicEffect;
        private readonly VertexPositionColor[] _lineVertices = new VertexPositionColor[MaxVertices * 2];
        private readonly VertexPositionColor[] _triangleVertices = new VertexPositionColor[MaxVertices * 3];
        private int _lineVertexCount;
        private int _triangleVertexCount;
        private bool _hasBegun;

        public PrimitiveBatch(GraphicsDevice graphicsDevice)
        {
            _graphicsDevice = graphicsDevice;
            _basicEffect = new BasicEffect(graphicsDevice) { VertexColorEnabled = true };
        }

        public void Begin()
        {
            Viewport viewport = _graphicsDevice.Viewport;
            Matrix projection = Matrix.CreateOrthographicOffCenter(0, viewport.Width, viewport.Height, 0, 0, 1);
            Matrix view = Matrix.Identity;
            Begin(ref projection, ref view);
        }

        public void Begin(ref Matrix projection, ref Matrix view)
        {
            if (_hasBegun)
            {
                throw new InvalidOperationException("End must be called before Begin can be called again.");
            }

            _basicEffect.Projection = projection;
            _basicEffect.View = view;
            _basicEffect.World = Matrix.Identity;
            _hasBegun = true;
        }

        public void End()
        {
            if (!_hasBegun)
            {
                throw new InvalidOperationException("Begin must be called before End can be called.");
            }

            Flush();
            _hasBegun = false;
        }

        public void DrawSegment(Vector2 start, Vector2 end, Color color)
        {
            DrawSegment(start, end, color, color);
        }

        public void DrawSegment(Vector2 start, Vector2 end, Color startColor, Color endColor)
        {
            if (_lineVertexCount + 2 > _lineVertices.Length)
            {
                Flush();
            }

            _lineVertices[_lineVertexCount++] = new VertexPositionColor(new Vector3(start, 0), startColor);
            _lineVertices[_lineVertexCount++] = new VertexPositionColor(new Vector3(end, 0), endColor);
        }

        public void DrawCircle(Vector2 centre, float radius, Color color)
        {
            Vector2 previous = centre + new Vector2(radius, 0);
            for (int i = 1; i <= CircleSegments; i++)
            {
                float angle = MathHelper.TwoPi * i / CircleSegments;
                Vector2 next = centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
                DrawSegment(previous, next, color);
                previous = next;
            }
        }

        public void DrawSolidCircle(Vector2 centre, float radius, Color color)
        {
            Vector2 previous = centre + new Vector2(radius, 0);
            for (int i = 1; i <= CircleSegments; i++)
            {
                float angle = MathHelper.TwoPi * i / CircleSegments;
                Vector2 next = centre + new Vector2(MathF.Cos(angle), MathF.Sin(angle)) * radius;
                DrawTriangle(centre, previous, next, color, color, color);
                previous = next;
            }
        }

        public void DrawSolidRingSegment(Vector2 centre, float innerRadius, float outerRadius, float startAngle,
            float sweep, int segments, Color color)
        {
            DrawSolidRingSegment(centre, innerRadius, outerRadius, startAngle, sweep, segments, color, color);
        }

        /// <summary>
        /// Fills the part of the ring between the radii from startAngle through sweep, shaded from innerColor at the
        /// inner edge to outerColor at the outer edge.
        /// </summary>
        public void DrawSolidRingSegment(Vector2 centre, float innerRadius, float outerRadius, float startAngle,
            float sweep, int segments, Color innerColor, Color outerColor)
        {
            Vector2 direction = new Vector2(MathF.Cos(startAngle), MathF.Sin(startAngle));
            for (int i = 1; i <= segments; i++)
            {
                float angle = startAngle + sweep * i / segments;
                Vector2 nextDirection = new Vector2(MathF.Cos(angle), MathF.Sin(angle));
                Vector2 inner1 = centre + direction * innerRadius;
                Vector2 outer1 = centre + direction * outerRadius;
                Vector2 inner2 = centre + nextDirection * innerRadius;
                Vector2 outer2 = centre + nextDirection * outerRadius;
                DrawTriangle(inner1, outer1, outer2, innerColor, outerColor, outerColor);
                DrawTriangle(inner1, outer2, inner2, innerColor, outerColor, innerColor);
                direction = nextDirection;
            }
        }

        public void DrawPolygon(Vector2[] vertices, Color color, bool closed = true)
        {
            for (int i = 0; i < vertices.Length - 1; i++)
            {
                DrawSegment(vertices[i], vertices[i + 1], color);
            }

            if (closed && vertices.Length > 2)
            {
                DrawSegment(vertices[vertices.Length - 1], vertices[0], color);
            }
        }

        /// <summary>
        /// Fills a convex polygon as a fan from its first vertex, and outlines it in the colour when outline is set.
        /// </summary>
        public void DrawSolidPolygon(Vector2[] vertices, Color color, bool outline = true)
        {
            for (int i = 1; i < vertices.Length - 1; i++)
            {
                DrawTriangle(vertices[0], vertices[i], vertices[i + 1], color, color, color);
            }

            if (outline)
            {
                DrawPolygon(vertices, color);
            }
        }

        public void DrawRectangle(Rectangle rectangle, Color color)
        {
            DrawPolygon(new[]
            {
                new Vector2(rectangle.Left, rectangle.Top), new Vector2(rectangle.Right, rectangle.Top),
                new Vector2(rectangle.Right, rectangle.Bottom), new Vector2(rectangle.Left, rectangle.Bottom)
            }, color);
        }

        private void DrawTriangle(Vector2 a, Vector2 b, Vector2 c, Color colorA, Color colorB, Color colorC)
        {
            if (_triangleVertexCount + 3 > _triangleVertices.Length)
            {
                Flush();
            }

            _triangleVertices[_triangleVertexCount++] = new VertexPositionColor(new Vector3(a, 0), colorA);
            _triangleVertices[_triangleVertexCount++] = new VertexPositionColor(new Vector3(b, 0), colorB);
            _triangleVertices[_triangleVertexCount++] = new VertexPositionColor(new Vector3(c, 0), colorC);
        }

        private void Flush()
        {
            if (_triangleVertexCount == 0 && _lineVertexCount == 0)
            {
                return;
            }

            RasterizerState rasterizerState = _graphicsDevice.RasterizerState;
            _graphicsDevice.RasterizerState = rasterizerState.ScissorTestEnable
                ? CullNoneScissorTest
                : RasterizerState.CullNone;
            _basicEffect.CurrentTechnique.Passes[0].Apply();

            if (_triangleVertexCount > 0)
            {
                _graphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, _triangleVertices, 0, _triangleVertexCount / 3);
                _triangleVertexCount = 0;
            }

            if (_lineVertexCount > 0)
            {
                _graphicsDevice.DrawUserPrimitives(PrimitiveType.LineList, _lineVertices, 0, _lineVertexCount / 2);
                _lineVertexCount = 0;
            }

            _graphicsDevice.RasterizerState = rasterizerState;
        }

        public void Dispose()
        {
            _basicEffect.Dispose();
        }
    }
}
