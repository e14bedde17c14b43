/*
 * Event data that pairs a map id with the detail of one collapsed pipe; both values are fixed at
 * construction.
 */
using System;
using FinalDays.Common.Models;

namespace FinalDays.Server.Services.Maps
{
    internal class PipeCollapsedEventArgs : EventArgs
    {
        public int MapId { get; }
        public CollapsedPipeDetail Detail { get; }

        public PipeCollapsedEventArgs(int mapId, CollapsedPipeDetail detail)
        {
            MapId = mapId;
            Detail = detail;
        }
    }
}
