/*
 * Declares the notifications MapManager raises when map geometry changes. WallDestroyedEventArgs
 * pairs a tile index with the MapId that was current when the wall fell.
 */
using System;
using FinalDays.Server.Services.Server;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Models.MapTiles;
using FinalDays.Common.Models;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Services.Logging;
using FinalDays.Common.Services.Map;
using FinalDays.Common.Helpers;
using Microsoft.Xna.Framework;
using Debug = FinalDays.Common.Helpers.Debug;

namespace FinalDays.Server.Services.Maps
{
    class WallDestroyedEventArgs : EventArgs
    {
        /// <summary>
        /// MapId increases with every SetMap, so handlers can tell which loaded map the tile index
        /// refers to.
        /// </summary>
        public int MapId { get; }
        public int TileIndex { get; }

        public WallDestroyedEventArgs(int mapId, int tileIndex)
        {
            MapId = mapId;
            TileIndex = tileIndex;
        }
    }

    partial class MapManager
    {
        public event EventHandler<WallDestroyedEventArgs> WallDestroyed;
        /// <summary>
        /// Raised by forwarding the PipeCollapser subscription set up in the MapManager
        /// constructor.
        /// </summary>
        public event EventHandler<PipeCollapsedEventArgs> PipeDestroyed;
    }
}
