using System;
using System.Collections.Generic;

namespace FinalDays.Server.Services.Maps.Generation.Delaunay
{
    /// <summary>
    /// Delaunay triangulation of a set of vertices (Bowyer-Watson, inside a triangle that encloses them all).
    /// </summary>
    internal class DelaunayTriangulation
    {
        /// <summary>
        /// How far out the enclosing triangle's corners lie, in multiples of the vertices' extent.
        /// </summary>
        private const int EnclosingScale = 10;

        public IList<Vertex> Vertices { get; }

        /// <summary>
        /// Gets the edges of the triangulation between the vertices given in (each once, Start being the one given first).
        /// </summary>
        public IList<DelaunayEdge> Edges { get; }

        private DelaunayTriangulation(IList<Vertex> vertices, IList<DelaunayEdge> edges)
        {
            Vertices = vertices;
            Edges = edges;
        }

        public static DelaunayTriangulation Create(List<Vertex> vertices)
        {
            var triangles = new List<DelaunayTriangle>();
            if (vertices.Count >= 2)
            {
                DelaunayTriangle enclosingTriangle = CreateEnclosingTriangle(vertices);
                triangles.Add(enclosingTriangle);
                foreach (Vertex vertex in vertices)
                {
                    AddVertex(triangles, vertex);
                }
            }

            return new DelaunayTriangulation(vertices, GetEdges(vertices, triangles));
        }

        /// <summary>
        /// Keeps the edges whose smallest circle (the one with the edge as diameter) holds no other vertex, on it or inside.
        /// </summary>
        public DelaunayGraph BuildGabrielGraph()
        {
            var gabrielEdges = new List<DelaunayEdge>();
            foreach (DelaunayEdge edge in Edges)
            {
                if (IsGabrielEdge(edge))
                {
                    gabrielEdges.Add(edge);
                }
            }

            return new DelaunayGraph(Vertices, gabrielEdges);
        }

        private bool IsGabrielEdge(DelaunayEdge edge)
        {
            foreach (Vertex vertex in Vertices)
            {
                if (vertex == edge.Start || vertex == edge.End)
                {
                    continue;
                }

                double dot = ((double)edge.Start.X - vertex.X) * ((double)edge.End.X - vertex.X)
                             + ((double)edge.Start.Y - vertex.Y) * ((double)edge.End.Y - vertex.Y);
                if (dot <= 0)
                {
                    return false;
                }
            }
            return true;
        }

        private static DelaunayTriangle CreateEnclosingTriangle(List<Vertex> vertices)
        {
            float minX = float.MaxValue, minY = float.MaxValue, maxX = float.MinValue, maxY = float.MinValue;
            foreach (Vertex vertex in vertices)
            {
                minX = Math.Min(minX, vertex.X);
                minY = Math.Min(minY, vertex.Y);
                maxX = Math.Max(maxX, vertex.X);
                maxY = Math.Max(maxY, vertex.Y);
            }

            // Whole numbers keep the circle tests exact for vertices on a half-cell grid
            float extent = (float)Math.Ceiling(Math.Max(Math.Max(maxX - minX, maxY - minY), 1f));
            float midX = (float)Math.Round((minX + maxX) / 2);
            float midY = (float)Math.Round((minY + maxY) / 2);
            float reach = extent * EnclosingScale;

            return new DelaunayTriangle(
                new Vertex(midX - reach, midY - reach),
                new Vertex(midX + reach, midY - reach),
                new Vertex(midX, midY + reach));
        }

        private static void AddVertex(List<DelaunayTriangle> triangles, Vertex vertex)
        {
            var badTriangles = new List<DelaunayTriangle>();
            foreach (DelaunayTriangle triangle in triangles)
            {
                if (triangle.IsInCircumcircle(vertex))
                {
                    badTriangles.Add(triangle);
                }
            }

            // The edges around the hole left by the bad triangles, in counter-clockwise order
            var holeEdges = new List<Tuple<Vertex, Vertex>>();
            foreach (DelaunayTriangle triangle in badTriangles)
            {
                AddHoleEdge(holeEdges, badTriangles, triangle, triangle.A, triangle.B);
                AddHoleEdge(holeEdges, badTriangles, triangle, triangle.B, triangle.C);
                AddHoleEdge(holeEdges, badTriangles, triangle, triangle.C, triangle.A);
            }

            foreach (DelaunayTriangle triangle in badTriangles)
            {
                triangles.Remove(triangle);
            }

            foreach (Tuple<Vertex, Vertex> edge in holeEdges)
            {
                triangles.Add(new DelaunayTriangle(edge.Item1, edge.Item2, vertex));
            }
        }

        private static void AddHoleEdge(List<Tuple<Vertex, Vertex>> holeEdges, List<DelaunayTriangle> badTriangles,
            DelaunayTriangle owner, Vertex start, Vertex end)
        {
            foreach (DelaunayTriangle triangle in badTriangles)
            {
                if (triangle != owner && triangle.HasVertex(start) && triangle.HasVertex(end))
                {
                    return;
                }
            }
            holeEdges.Add(Tuple.Create(start, end));
        }

        private static IList<DelaunayEdge> GetEdges(List<Vertex> vertices, List<DelaunayTriangle> triangles)
        {
            var vertexIndices = new Dictionary<Vertex, int>();
            for (int i = 0; i < vertices.Count; i++)
            {
                if (!vertexIndices.ContainsKey(vertices[i]))
                {
                    vertexIndices[vertices[i]] = i;
                }
            }

            // Edges of triangles with an enclosing corner still join two of the vertices on the hull
            var edges = new List<DelaunayEdge>();
            var foundEdges = new HashSet<long>();
            foreach (DelaunayTriangle triangle in triangles)
            {
                AddEdge(edges, foundEdges, vertices, vertexIndices, triangle.A, triangle.B);
                AddEdge(edges, foundEdges, vertices, vertexIndices, triangle.B, triangle.C);
                AddEdge(edges, foundEdges, vertices, vertexIndices, triangle.C, triangle.A);
            }
            return edges;
        }

        private static void AddEdge(List<DelaunayEdge> edges, HashSet<long> foundEdges, List<Vertex> vertices,
            Dictionary<Vertex, int> vertexIndices, Vertex vertex1, Vertex vertex2)
        {
            int index1, index2;
            if (!vertexIndices.TryGetValue(vertex1, out index1) || !vertexIndices.TryGetValue(vertex2, out index2))
            {
                return;
            }

            if (index1 > index2)
            {
                int swap = index1;
                index1 = index2;
                index2 = swap;
            }

            if (foundEdges.Add(((long)index1 << 32) | (uint)index2))
            {
                edges.Add(new DelaunayEdge(vertices[index1], vertices[index2]));
            }
        }
    }
}
