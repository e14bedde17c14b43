/*
 * Builds the quad vertices for one map tile: a base terrain quad and, when the tile has one, an
 * upper-layer quad. Both span one world unit centred on the tile position and are converted to
 * display units. The vertex arrays are allocated once and overwritten by each Initialise, so an
 * instance can be reused for another tile.
 */
using FinalDays.Client.Graphics;
using FinalDays.Common.Models.MapTiles;
using FarseerPhysics;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FinalDays.Client.Services.Map
{
    class TileVertices
    {
        /// <summary>
        /// Two triangles, 0-1-2 and 2-3-0, over the corners in the order SetVertices writes them:
        /// top-left, top-right, bottom-right, bottom-left.
        /// </summary>
        public static readonly short[] Indices = { 0, 1, 2, 2, 3, 0 };

        public VertexPositionTexture[] Vertices { get; }
        public VertexPositionTexture[][] LayerVertices { get; }
        public bool[] HasLayer { get; }

        public TileVertices()
        {
            Vertices = new VertexPositionTexture[4];

            // Indexed by TileLayer. Slots are allocated lazily, and only the upper slot is ever
            // filled here.
            LayerVertices = new VertexPositionTexture[2][];
            HasLayer = new bool[2];
        }

        public void Initialise(Vector2 position, MapTile mapTile)
        {
            var upperLeftXY = ConvertUnits.ToDisplayUnits(position - new Vector2(0.5f, 0.5f));
            var lowerRightXY = ConvertUnits.ToDisplayUnits(position + new Vector2(0.5f, 0.5f));
            SetVertices(Vertices, upperLeftXY, lowerRightXY, ContentProvider.TerrainSheet[mapTile.TileId]);
            // Slot 0 is always cleared, so only the upper slot can ever report a layer.
            HasLayer[0] = false;

            var tileId = mapTile.LayerTileIds[(int)TileLayer.Upper];

            // A layer id of 0 means there is no upper tile. Older vertices stay in the array, but
            // HasLayer marks them as unused.
            if (tileId != 0)
            {
                HasLayer[(int)TileLayer.Upper] = true;

                if (LayerVertices[(int)TileLayer.Upper] == null)
                {
                    LayerVertices[(int)TileLayer.Upper] = new VertexPositionTexture[4];
                }

                SetVertices(LayerVertices[(int)TileLayer.Upper], upperLeftXY, lowerRightXY, ContentProvider.UpperLayerSheet[tileId]);
            }
            else
            {
                HasLayer[(int)TileLayer.Upper] = false;
            }
        }

        /// <summary>
        /// Each corner takes the matching corner of the sheet region; the mixed corners combine the
        /// BR and TL coordinates.
        /// </summary>
        private static void SetVertices(VertexPositionTexture[] vertices, Vector2 upperLeftXY, Vector2 lowerRightXY, TileTexture tileTexture)
        {
            vertices[0] = new VertexPositionTexture(new Vector3(upperLeftXY, 0), tileTexture.TextureCoordTL);
            vertices[1] = new VertexPositionTexture(new Vector3(lowerRightXY.X, upperLeftXY.Y, 0), new Vector2(tileTexture.TextureCoordBR.X, tileTexture.TextureCoordTL.Y));
            vertices[2] = new VertexPositionTexture(new Vector3(lowerRightXY, 0), tileTexture.TextureCoordBR);
            vertices[3] = new VertexPositionTexture(new Vector3(upperLeftXY.X, lowerRightXY.Y, 0), new Vector2(tileTexture.TextureCoordTL.X, tileTexture.TextureCoordBR.Y));
        }
    }
}
