using FinalDays.Common.Models;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Services.Map;
using Xunit;

namespace FinalDays.Tests.Common
{
    public class WallJoinerTests
    {
        private sealed class GridMap : IBasicMap
        {
            public int Width { get; }
            public int Height { get; }
            public MapTile[] Tiles { get; }

            public GridMap(params string[] rows)
            {
                Width = rows[0].Length;
                Height = rows.Length;
                Tiles = new MapTile[Width * Height];
                for (int i = 0; i < Tiles.Length; i++)
                {
                    char c = rows[i / Width][i % Width];
                    Tiles[i] = new MapTile((byte)(c == '#' ? 69 : c == 'S' ? 69 + 96 : 1));
                }
            }

            public MapTile GetTile(int x, int y) => Tiles[GetTileIndex(x, y)];
            public int GetTileIndex(int x, int y) => y * Width + x;
            public void ChangeTileId(int index, byte tileId) => Tiles[index].TileId = tileId;
        }

        [Fact]
        public void JoinWalls_PicksTheTileForEachNeighbourSet()
        {
            var map = new GridMap(
                "###",
                "#..",
                "#..");

            new WallJoiner().JoinWalls(map);

            Assert.Equal(64, map.GetTile(0, 0).TileId); // east + south
            Assert.Equal(67, map.GetTile(1, 0).TileId); // east + west
            Assert.Equal(68, map.GetTile(2, 0).TileId); // west
            Assert.Equal(83, map.GetTile(0, 1).TileId); // north + south
            Assert.Equal(84, map.GetTile(0, 2).TileId); // north
            Assert.Equal(1, map.GetTile(1, 1).TileId);  // floor untouched
        }

        [Fact]
        public void StoneWallsJoinOnlyToStoneWalls()
        {
            var map = new GridMap("#SS#");

            new WallJoiner().JoinWalls(map);

            Assert.Equal(69, map.GetTile(0, 0).TileId);
            Assert.Equal(66 + 96, map.GetTile(1, 0).TileId);
            Assert.Equal(68 + 96, map.GetTile(2, 0).TileId);
            Assert.Equal(69, map.GetTile(3, 0).TileId);
        }

        [Fact]
        public void JoinAdjacentWalls_UpdatesTheNeighboursOfAChangedTile()
        {
            var map = new GridMap("#.#");
            new WallJoiner().JoinWalls(map);

            map.ChangeTileId(1, 69);
            new WallJoiner().JoinAdjacentWalls(map, 1, 0);

            Assert.Equal(66, map.GetTile(0, 0).TileId);
            Assert.Equal(67, map.GetTile(1, 0).TileId);
            Assert.Equal(68, map.GetTile(2, 0).TileId);
        }
    }
}
