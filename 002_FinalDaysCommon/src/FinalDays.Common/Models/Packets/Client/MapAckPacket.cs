/*
 * Client acknowledgement of a map, given by its id. The id is sent as a variable-length unsigned
 * integer, reliably but without ordering, on channel 0.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    public class MapAckPacket : IPacket
    {
        public byte PacketTypeId => (byte)ClientPacketType.MapAck;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;

        public int SequenceChannel => 0;

        public int MapId { get; }

        public MapAckPacket(int mapId)
        {
            MapId = mapId;
        }

        public MapAckPacket(NetIncomingMessage msg)
        {
            // This cast reverses the uint cast in Write, so the id keeps its bits across the round
            // trip.
            MapId = (int)msg.ReadVariableUInt32();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)MapId);
        }

        public int RequiredCapacity => 2;
    }
}
