/*
 * Builds Lidgren messages for packets and sends them to one connection, to every connected player,
 * or to every joined player. Each message starts with a one-bit multi-update flag set to false,
 * then a 7-bit packet type id, then the packet's own body. The recipient list is shared, and it is
 * cleared before filling and after sending.
 */
using System.Collections.Generic;
using Lidgren.Network;
using FinalDays.Common.Models.Packets;
using FinalDays.Server.Services.Server;

namespace FinalDays.Server.Services.Network
{
    internal class ServerPacketSender
    {
        private readonly GameServer _gameServer;
        private NetServer NetServer => _gameServer.NetServer;

        private readonly List<NetConnection> _recipients;

        public ServerPacketSender(GameServer gameServer)
        {
            _gameServer = gameServer;
            _recipients = new List<NetConnection>();
        }

        public int Send(IPacket packet, NetConnection recipient)
        {
            // Build message
            NetOutgoingMessage msg = BuildMessage(packet);

            // Sends to intended recipients
            NetServer.SendMessage(msg, recipient, packet.DeliveryMethod, packet.SequenceChannel);

            // Returns the message size in bytes.
            return msg.LengthBytes;
        }

        public void SendToAll(IPacket packet)
        {
            _recipients.Clear();

            foreach (var netPlayer in _gameServer.NetPlayers)
            {
                _recipients.Add(netPlayer.Connection);
            }

            InternalSendToRecipients(packet);
        }

        public void SendToAllJoined(IPacket packet)
        {
            _recipients.Clear();

            foreach (var netPlayer in _gameServer.JoinedNetPlayers)
            {
                _recipients.Add(netPlayer.Connection);
            }

            InternalSendToRecipients(packet);
        }

        private void InternalSendToRecipients(IPacket packet)
        {
            // No message is built when nobody would receive it.
            if (_recipients.Count == 0)
            {
                // No need to send
                return;
            }

            // Build message
            NetOutgoingMessage msg = BuildMessage(packet);

            // Sends to intended recipients
            NetServer.SendMessage(msg, _recipients, packet.DeliveryMethod, packet.SequenceChannel);

            // Clears recipient list
            _recipients.Clear();
        }

        private NetOutgoingMessage BuildMessage(IPacket packet)
        {
            // Create message: extra 1 byte for multi-update info + capacity required for this packet
            NetOutgoingMessage msg = NetServer.CreateMessage(1 + packet.RequiredCapacity);

            // Write it

            // Multiple updates
            msg.Write(false);

            // Packet type 
            msg.Write(packet.PacketTypeId, 7);

            packet.Write(msg);

            return msg;
        }
    }
}
