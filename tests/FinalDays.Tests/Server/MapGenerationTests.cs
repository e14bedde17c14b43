using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using FinalDays.Common.Services.FileAuthentication;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Server.Services.Maps.Generation;
using FinalDays.Server.Services.Maps.Generation.AStar;
using FinalDays.Server.Services.Maps.Generation.Delaunay;
using FinalDays.Server.Services.Server;
using Microsoft.Xna.Framework;
using Xunit;

namespace FinalDays.Tests.Server
{
    [Collection(Maps.WorkingFolderCollection.Name)]
    public class MapGenerationTests
    {
        public MapGenerationTests()
        {
            if (Logger.Instance == null)
            {
                Logger.InitialiseConsoleOnly();
            }
            FileAuthenticator.LoadSignatures(typeof(GameServer).Assembly);
        }

        // As EscapeMissionLogic and EradicationMissionLogic build them
        private static MapGenerationOptions Escape(int seed, int size)
        {
            return new EscapeMapGenerationOptions("bunker_campaign_1", seed)
            {
                CellWidth = size, CellHeight = size, CorridorEnemyDensity = 0.1f, CorridorItemDensity = 0.025f, LightingChance = 0.8f
            };
        }

        private static MapGenerationOptions Eradication(int seed, int size)
        {
            return new EradicationMapGenerationOptions("ProcGen_0", seed)
            {
                CellWidth = size, CellHeight = size, FloorTheme = MapGenerator.GetFloorTheme(seed * 397), LightingChance = 0.9f
            };
        }

        private static string Fingerprint(MapDetail map)
        {
            var text = new StringBuilder($"{map.Width}x{map.Height}|");
            foreach (var tile in map.Tiles)
            {
                text.Append(tile.Id).Append(',').Append(tile.UpperId).Append(';');
            }
            foreach (var placeholders in map.Placeholders.OrderBy(p => (int)p.Key))
            {
                text.Append(placeholders.Key).Append(':').Append(string.Join(" ", placeholders.Value)).Append('|');
            }
            return text.ToString();
        }

        private static bool[] ReachableFrom(MapDetail map, Vector2 position)
        {
            var reached = new bool[map.Width * map.Height];
            var stack = new Stack<Point>();
            stack.Push(new Point((int)position.X, (int)position.Y));
            while (stack.Count > 0)
            {
                var p = stack.Pop();
                int i = p.Y * map.Width + p.X;
                if (p.X < 0 || p.Y < 0 || p.X >= map.Width || p.Y >= map.Height || reached[i] || map.Tiles[i].IsCollidable)
                {
                    continue;
                }
                reached[i] = true;
                stack.Push(new Point(p.X + 1, p.Y));
                stack.Push(new Point(p.X - 1, p.Y));
                stack.Push(new Point(p.X, p.Y + 1));
                stack.Push(new Point(p.X, p.Y - 1));
            }
            return reached;
        }

        private static bool IsReached(MapDetail map, bool[] reached, Vector2 position)
        {
            return reached[(int)position.Y * map.Width + (int)position.X];
        }

        [Theory]
        [InlineData(7919, 16, true)]
        [InlineData(15838, 20, true)]
        [InlineData(-123456, 14, true)]
        [InlineData(104729, 15, false)]
        [InlineData(209458, 11, false)]
        public void EveryWalkableTileIsReachableFromTheSpawnAndTheExitIsPlaced(int seed, int size, bool isEscape)
        {
            var map = MapGenerator.Generate(isEscape ? Escape(seed, size) : Eradication(seed, size));

            var spawns = map.Placeholders[MapPlaceholderType.Player];
            Assert.NotEmpty(spawns);
            var reached = ReachableFrom(map, spawns[0]);
            Assert.All(spawns, s => Assert.True(IsReached(map, reached, s)));
            int walkable = map.Tiles.Count(t => !t.IsCollidable);
            Assert.True(walkable > size * size, "too few walkable tiles");
            Assert.Equal(walkable, reached.Count(r => r));
            Assert.All(map.Placeholders[MapPlaceholderType.Enemy], e => Assert.True(IsReached(map, reached, e)));
            if (isEscape)
            {
                var exit = Assert.Single(map.Sensors);
                Assert.True(IsReached(map, reached, exit.Position), "exit not reachable");
            }
        }

        [Fact]
        public void TheSameSeedGivesTheSameMapAndAnotherSeedAnother()
        {
            foreach (var options in new Func<int, MapGenerationOptions>[] { s => Escape(s, 16), s => Eradication(s, 15) })
            {
                string map = Fingerprint(MapGenerator.Generate(options(1234)));
                Assert.Equal(map, Fingerprint(MapGenerator.Generate(options(1234))));
                Assert.NotEqual(map, Fingerprint(MapGenerator.Generate(options(1235))));
            }
        }

        [Fact]
        public void PathFinderGoesThroughTheGapAndRefusesAWalledOffGoal()
        {
            // A 10x10 grid with a wall across row 5, open only at (7, 5)
            var grid = Enumerable.Repeat((byte)1, 100).ToArray();
            for (int x = 0; x < 10; x++)
            {
                grid[50 + x] = x == 7 ? (byte)1 : (byte)0;
            }
            var finder = new PathFinder();
            finder.SetGrid(grid, 10, 10);
            var path = new List<Point>();

            Assert.True(finder.TryFindPath(new Point(1, 1), new Point(1, 8), path));
            Assert.Equal(new Point(1, 1), path[0]);
            Assert.Equal(new Point(1, 8), path[^1]);
            Assert.Contains(new Point(7, 5), path);
            Assert.Equal(1 + 6 + 7 + 6, path.Count);
            Assert.All(path.Skip(1).Zip(path), p => Assert.Equal(1, Math.Abs(p.First.X - p.Second.X) + Math.Abs(p.First.Y - p.Second.Y)));

            grid[57] = 0;
            Assert.Null(finder.FindPath(new Point(1, 1), new Point(1, 8)));
            Assert.False(finder.TryFindPath(new Point(1, 1), new Point(1, 8), path));
        }

        private static string[] EdgeKeys(DelaunayGraph graph)
        {
            return graph.Edges.Select(e => new[] { $"{e.Start.X},{e.Start.Y}", $"{e.End.X},{e.End.Y}" }.OrderBy(k => k, StringComparer.Ordinal))
                .Select(k => string.Join("-", k)).OrderBy(k => k, StringComparer.Ordinal).ToArray();
        }

        [Fact]
        public void GabrielGraphAndMinimumSpanningTreeOfKnownPoints()
        {
            // A square and its centre: the sides' circles pass through the centre, so only the spokes are Gabriel edges
            var square = new List<Vertex> { new Vertex(0, 0), new Vertex(2, 0), new Vertex(2, 2), new Vertex(0, 2), new Vertex(1, 1) };
            var triangulation = DelaunayTriangulation.Create(square);
            Assert.Equal(8, triangulation.Edges.Count);
            var gabriel = triangulation.BuildGabrielGraph();
            Assert.Equal(new[] { "0,0-1,1", "0,2-1,1", "1,1-2,0", "1,1-2,2" }, EdgeKeys(gabriel));
            Assert.Equal(EdgeKeys(gabriel), EdgeKeys(gabriel.GetMinimumSpanningTree()));

            // A flat triangle with a point above: the obtuse angle at (5, 1) drops the long base
            var points = new List<Vertex> { new Vertex(0, 0), new Vertex(10, 0), new Vertex(5, 1), new Vertex(5, 8), new Vertex(12, 7) };
            gabriel = DelaunayTriangulation.Create(points).BuildGabrielGraph();
            Assert.Equal(new[] { "0,0-5,1", "10,0-12,7", "10,0-5,1", "12,7-5,8", "5,1-5,8" }, EdgeKeys(gabriel));
            var tree = gabriel.GetMinimumSpanningTree();
            Assert.Equal(new[] { "0,0-5,1", "10,0-5,1", "12,7-5,8", "5,1-5,8" }, EdgeKeys(tree)); // the cycle's longest edge goes
        }
    }
}
