using System;
using System.Collections.Generic;
using System.Linq;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class RemoveWallsPacket : IPacket
    {
        public byte PacketTypeId
        {
            get { return 19; }
        }

        public NetDeliveryMethod DeliveryMethod
        {
            get { return NetDeliveryMethod.ReliableUnordered; }
        }

        public int SequenceChannel
        {
            get { return 0; }
        }

        public int MapId { get; private set; }
        public IList<int> Ids { get; private set; }

        /// <summary>
        /// ToList copies the ids, so later changes to the source sequence do not alter the packet.
        /// </summary>
        public RemoveWallsPacket(int mapId, IEnumerable<int> ids)
        {
            MapId = mapId;
            Ids = ids.ToList();
        }

        public RemoveWallsPacket(NetIncomingMessage msg)
        {
            MapId = (int)msg.ReadVariableUInt32();
            // The count precedes the ids on the wire, and the list is presized to it.
            var length = (int)msg.ReadVariableUInt32();
            Ids = new List<int>(length);
            for (var i = 0; i < length; i++)
            {
                Ids.Add((int)msg.ReadVariableUInt32());
            }
        }

        /// <summary>
        /// Write order (map id, count, ids) must stay in step with the reading constructor.
        /// </summary>
        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)MapId);
            msg.WriteVariableUInt32((uint)Ids.Count);
            foreach (var id in Ids)
            {
                msg.WriteVariableUInt32((uint)id);
            }
        }

        public int RequiredCapacity
        {
            // Assumes the map id, the count and every id take 2 bytes each. For example, 10 ids
            // give 3 + 20 = 23.
            get { return 3 + Ids.Count * 2; } // Rough estimation.
        }
    }
}
