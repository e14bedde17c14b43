using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Common.Graphics
{
    /// <summary>
    /// A growable list of coloured vertices and triangle indices, drawn with the effect pass the caller has applied.
    /// </summary>
    public class IndexedColorVertexList
    {
        private readonly Color _defaultColor;
        private VertexPositionColor[] _vertices;
        private short[] _indices;
        private int _vertexCount;
        private int _indexCount;

        public IndexedColorVertexList(Color defaultColor, int expectedVertices, int expectedIndices)
        {
            _defaultColor = defaultColor;
            _vertices = new VertexPositionColor[expectedVertices];
            _indices = new short[expectedIndices];
        }

        public void Clear()
        {
            _vertexCount = 0;
            _indexCount = 0;
        }

        public short AddVertex(Vector2 position)
        {
            return AddVertex(position, _defaultColor);
        }

        public short AddVertex(Vector2 position, Color color)
        {
            if (_vertexCount == _vertices.Length)
            {
                Array.Resize(ref _vertices, _vertices.Length * 2);
            }

            _vertices[_vertexCount] = new VertexPositionColor(new Vector3(position, 0), color);
            return (short)_vertexCount++;
        }

        public void AddIndices(short index1, short index2, short index3)
        {
            if (_indexCount + 3 > _indices.Length)
            {
                Array.Resize(ref _indices, Math.Max(_indices.Length * 2, _indexCount + 3));
            }

            _indices[_indexCount++] = index1;
            _indices[_indexCount++] = index2;
            _indices[_indexCount++] = index3;
        }

        public void Draw(GraphicsDevice graphicsDevice)
        {
            if (_indexCount == 0)
            {
                return;
            }

            graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, _vertices, 0, _vertexCount, _indices, 0,
                _indexCount / 3);
        }
    }
}
