/*
 * Carries one chat line from client to server, reliably and in order. The text is cut to 127
 * characters both when built locally and when read from the wire, so the receiver applies the
 * limit even to longer input.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    public class ClientChatMessagePacket : IPacket
    {
        public byte PacketTypeId => (byte)ClientPacketType.ChatMessage;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => 0;

        public string Message { get; private set; }

        public ClientChatMessagePacket(string message)
        {
            Message = message;
            TruncateMessage();
        }

        public ClientChatMessagePacket(NetIncomingMessage msg)
        {
            Message = msg.ReadString();
            TruncateMessage();
        }

        private void TruncateMessage()
        {
            // 127 keeps an ASCII message's variable-length byte-count prefix in a single byte,
            // matching the 1 in RequiredCapacity; a null message throws here.
            if (Message.Length > 127)
            {
                Message = Message.Substring(0, 127);
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write(Message);
        }

        public int RequiredCapacity => 1 + Message.Length;
    }
}
