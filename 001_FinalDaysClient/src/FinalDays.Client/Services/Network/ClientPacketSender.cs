/*
 * Serializes a packet into one outgoing Lidgren message, writing its type id ahead of its own
 * payload, and sends it with the packet's chosen delivery method and sequence channel.
 */
using FinalDays.Common.Models.Packets;
using Lidgren.Network;

namespace FinalDays.Client.Services.Network
{
    internal class ClientPacketSender
    {
        private readonly NetClient _client;

        public ClientPacketSender(NetClient client)
        {
            _client = client;
        }

        public void Send(IPacket packet)
        {
            // The capacity adds one to RequiredCapacity to leave room for the type id that is
            // written before the payload.
            var outMsg = _client.CreateMessage(1 + packet.RequiredCapacity);
            // The type id goes first so the receiving side can read it and know how to decode the
            // rest.
            outMsg.Write(packet.PacketTypeId);
            packet.Write(outMsg);
            _client.SendMessage(outMsg, packet.DeliveryMethod, packet.SequenceChannel);
        }
    }
}
