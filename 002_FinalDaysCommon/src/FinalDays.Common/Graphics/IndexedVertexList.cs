using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Common.Graphics
{
    /// <summary>
    /// A growable list of position-only vertices and triangle indices (light and shadow meshes). Fan triangles use the
    /// first vertex of the list as their hub.
    /// </summary>
    public class IndexedVertexList
    {
        private VertexPosition[] _vertices;
        private short[] _indices;
        private int _vertexCount;
        private int _indexCount;

        public IndexedVertexList(int expectedVertices, int expectedIndices)
        {
            _vertices = new VertexPosition[expectedVertices];
            _indices = new short[expectedIndices];
        }

        public void Clear()
        {
            _vertexCount = 0;
            _indexCount = 0;
        }

        public short AddVertex(Vector2 position)
        {
            if (_vertexCount == _vertices.Length)
            {
                Array.Resize(ref _vertices, _vertices.Length * 2);
            }

            _vertices[_vertexCount] = new VertexPosition(new Vector3(position, 0));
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

        public void AddFanTriangle(Vector2 point1, Vector2 point2)
        {
            short index = AddVertex(point1);
            AddVertex(point2);
            AddIndices(0, index, (short)(index + 1));
        }

        public void AddQuad(Vector2 point1, Vector2 point2, Vector2 point3, Vector2 point4)
        {
            short index = AddVertex(point1);
            AddVertex(point2);
            AddVertex(point3);
            AddVertex(point4);
            AddIndices(index, (short)(index + 1), (short)(index + 2));
            AddIndices(index, (short)(index + 2), (short)(index + 3));
        }

        public void AddPentagon(Vector2 point1, Vector2 point2, Vector2 point3, Vector2 point4, Vector2 point5)
        {
            short index = AddVertex(point1);
            AddVertex(point2);
            AddVertex(point3);
            AddVertex(point4);
            AddVertex(point5);
            AddIndices(index, (short)(index + 1), (short)(index + 2));
            AddIndices(index, (short)(index + 2), (short)(index + 3));
            AddIndices(index, (short)(index + 3), (short)(index + 4));
        }

        /// <summary>
        /// Draws the triangles with the effect pass the caller has applied.
        /// </summary>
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
