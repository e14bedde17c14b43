/*
 * Tells clients which tiles of one map changed: the removed wall tile indices, and the collapsed
 * pipes with their tile index and order. Write sends the map id, then a wall count with each
 * index, then a pipe count with index and order pairs, all as variable-length integers. The reader
 * treats the pipe section as optional, so a message that ends after the walls yields an empty pipe
 * list.
 */
using Lidgren.Network;
using FinalDays.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class UpdateTilesPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.UpdateTiles;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public int MapId { get; }
        public List<int> RemovedWalls { get; }
        public List<CollapsedPipeDetail> RemovedPipes { get; }

        public UpdateTilesPacket(int mapId, IEnumerable<int> removedWalls, IEnumerable<CollapsedPipeDetail> removedPipes)
        {
            MapId = mapId;
            // Both sequences are copied into new lists, so neither may be null.
            RemovedWalls = removedWalls.ToList();
            RemovedPipes = removedPipes.ToList();
        }

        public UpdateTilesPacket(NetIncomingMessage msg)
        {
            MapId = (int)msg.ReadVariableUInt32();
            int wallCount = (int)msg.ReadVariableUInt32();
            // Capacity is capped at one byte per remaining wall index, so a large count does not
            // preallocate beyond the data left, and Math.Max keeps a negative count at zero.
            RemovedWalls = new List<int>(Math.Max(0, (int)Math.Min(wallCount, msg.RemainingBits() / 8)));
            for (int i = 0; i < wallCount; i++)
                RemovedWalls.Add((int)msg.ReadVariableUInt32());

            // If no bits remain after the walls, the pipe section is absent and the count is 0.
            int pipeCount = msg.RemainingBits() > 0 ? (int)msg.ReadVariableUInt32() : 0;
            // Each pipe holds two varints of at least one byte each, so the cap is 16 bits per
            // pipe; for example, 64 bits left caps the capacity at 4.
            RemovedPipes = new List<CollapsedPipeDetail>(Math.Max(0, (int)Math.Min(pipeCount, msg.RemainingBits() / 16)));
            for (int i = 0; i < pipeCount; i++)
            {
                RemovedPipes.Add(new CollapsedPipeDetail(
                    (int)msg.ReadVariableUInt32(),
                    (int)msg.ReadVariableUInt32()));
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)MapId);
            msg.WriteVariableUInt32((uint)RemovedWalls.Count);
            foreach (int tileIndex in RemovedWalls)
                msg.WriteVariableUInt32((uint)tileIndex);

            msg.WriteVariableUInt32((uint)RemovedPipes.Count);
            foreach (CollapsedPipeDetail pipeDetail in RemovedPipes)
            {
                msg.WriteVariableUInt32((uint)pipeDetail.TileIndex);
                msg.WriteVariableUInt32((uint)pipeDetail.Order);
            }
        }

        /// <summary>
        /// Estimate of 3 bytes for the map id and wall count, plus 2 per wall index.
        /// </summary>
        public int RequiredCapacity => 3 + RemovedWalls.Count * 2;
    }
}
