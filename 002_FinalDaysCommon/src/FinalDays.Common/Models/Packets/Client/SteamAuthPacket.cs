/*
 * Client message that carries a Steam id and a block of authentication bytes. The bytes are sent
 * after a variable-length count, so the reader knows how many to take.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    public class SteamAuthPacket : IPacket
    {
        public byte PacketTypeId => (byte)ClientPacketType.SteamAuth;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;

        public int SequenceChannel => 0;

        public ulong SteamId { get; }

        public byte[] AuthData { get; }

        public SteamAuthPacket(ulong steamId, byte[] authData)
        {
            SteamId = steamId;
            AuthData = authData;
        }

        public SteamAuthPacket(NetIncomingMessage msg)
        {
            SteamId = msg.ReadUInt64();

            int authDataLength = (int)msg.ReadVariableUInt32();
            // The count read just before sets exactly how many bytes belong to AuthData.
            AuthData = msg.ReadBytes(authDataLength);
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write(SteamId);

            // Write reads AuthData.Length, so AuthData must be set before the packet is sent.
            msg.WriteVariableUInt32((uint)AuthData.Length);

            msg.Write(AuthData);
        }

        /// <summary>
        /// Eight bytes for the id, two for the length prefix, then the data itself. For example,
        /// 200 auth bytes give 210.
        /// </summary>
        public int RequiredCapacity => 8 + 2 + AuthData.Length;
    }
}
