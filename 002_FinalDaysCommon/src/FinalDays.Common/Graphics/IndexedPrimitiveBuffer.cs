using System;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Common.Graphics
{
    /// <summary>
    /// Collects indexed triangles of one vertex type and draws them in one call, with the effect pass the caller has
    /// applied. Draw keeps the contents (for buffers rebuilt only on change), Flush draws and clears them. With
    /// usingQuads every Add is a quad of 4 vertices whose indices are laid out once in advance.
    /// </summary>
    public class IndexedPrimitiveBuffer<T> where T : struct, IVertexType
    {
        private readonly GraphicsDevice _graphicsDevice;
        private readonly bool _usingQuads;
        private T[] _vertices;
        private short[] _indices;
        private int _vertexCount;
        private int _indexCount;

        public IndexedPrimitiveBuffer(GraphicsDevice graphicsDevice, int maxVertices, int maxIndices, bool usingQuads = false)
        {
            _graphicsDevice = graphicsDevice;
            _usingQuads = usingQuads;
            _vertices = new T[maxVertices];
            _indices = new short[maxIndices];
            if (usingQuads)
            {
                SetQuadIndices(0);
            }
        }

        public bool IsEmpty => _indexCount == 0;

        public void Add(T[] vertices, int vertexCount, short[] indices, int primitiveCount)
        {
            int indexCount = primitiveCount * 3;
            if (_vertexCount + vertexCount > _vertices.Length || _indexCount + indexCount > _indices.Length)
            {
                int oldIndicesLength = _indices.Length;
                Array.Resize(ref _vertices, Math.Max(_vertices.Length * 2, _vertexCount + vertexCount));
                Array.Resize(ref _indices, Math.Max(_indices.Length * 2, _indexCount + indexCount));
                if (_usingQuads)
                {
                    SetQuadIndices(oldIndicesLength / 6);
                }
            }

            Array.Copy(vertices, 0, _vertices, _vertexCount, vertexCount);
            if (!_usingQuads)
            {
                for (int i = 0; i < indexCount; i++)
                {
                    _indices[_indexCount + i] = (short)(indices[i] + _vertexCount);
                }
            }

            _vertexCount += vertexCount;
            _indexCount += indexCount;
        }

        public void Clear()
        {
            _vertexCount = 0;
            _indexCount = 0;
        }

        public void Draw()
        {
            if (IsEmpty)
            {
                return;
            }

            _graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, _vertices, 0, _vertexCount, _indices, 0,
                _indexCount / 3);
        }

        public void Flush()
        {
            Draw();
            Clear();
        }

        private void SetQuadIndices(int firstQuad)
        {
            for (int quad = firstQuad; quad < _indices.Length / 6; quad++)
            {
                int index = quad * 6;
                int vertex = quad * 4;
                _indices[index] = (short)vertex;
                _indices[index + 1] = (short)(vertex + 1);
                _indices[index + 2] = (short)(vertex + 2);
                _indices[index + 3] = (short)vertex;
                _indices[index + 4] = (short)(vertex + 2);
                _indices[index + 5] = (short)(vertex + 3);
            }
        }
    }
}
