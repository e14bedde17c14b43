using System.Collections.Generic;
using System.Linq;

namespace FinalDays.Server.Services.Maps.Generation.Delaunay
{
    /// <summary>
    /// A set of vertices joined by edges.
    /// </summary>
    internal class DelaunayGraph
    {
        public IList<Vertex> Vertices { get; }
        public IList<DelaunayEdge> Edges { get; }

        public DelaunayGraph(IList<Vertex> vertices, IList<DelaunayEdge> edges)
        {
            Vertices = vertices;
            Edges = edges;
        }

        /// <summary>
        /// Gets the shortest set of this graph's edges that joins all the vertices it can (Kruskal). The edges are the
        /// same objects as in this graph; edges of equal length are taken in this graph's order.
        /// </summary>
        public DelaunayGraph GetMinimumSpanningTree()
        {
            var vertexIndices = new Dictionary<Vertex, int>();
            for (int i = 0; i < Vertices.Count; i++)
            {
                vertexIndices[Vertices[i]] = i;
            }

            int[] parents = Enumerable.Range(0, Vertices.Count).ToArray();
            var treeEdges = new List<DelaunayEdge>();
            foreach (DelaunayEdge edge in Edges.OrderBy(e => e.LengthSquared))
            {
                int startRoot = FindRoot(parents, vertexIndices[edge.Start]);
                int endRoot = FindRoot(parents, vertexIndices[edge.End]);
                if (startRoot == endRoot)
                {
                    continue;
                }

                parents[endRoot] = startRoot;
                treeEdges.Add(edge);
            }

            return new DelaunayGraph(Vertices, treeEdges);
        }

        private static int FindRoot(int[] parents, int index)
        {
            while (parents[index] != index)
            {
                parents[index] = parents[parents[index]];
                index = parents[index];
            }
            return index;
        }
    }
}
