/*
 * Sends the ambient light level to clients as a unit value quantized into 8 bits, reliably and
 * without ordering.
 */
using FinalDays.Common.Extensions;
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class SetAmbientLightLevelPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.SetAmbientLightLevel;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public float AmbientLightLevel { get; }

        public SetAmbientLightLevelPacket(float level)
        {
            AmbientLightLevel = level;
        }

        public SetAmbientLightLevelPacket(NetIncomingMessage msg)
        {
            // The same bit count, 8, must be used here and in Write for the level to decode
            // correctly.
            AmbientLightLevel = (float)msg.ReadUnitFloatingPoint(8);
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteUnitFloatingPoint(AmbientLightLevel, 8);
        }

        /// <summary>
        /// The 8 encoded bits of the level fit in one byte.
        /// </summary>
        public int RequiredCapacity => 1;
    }
}
