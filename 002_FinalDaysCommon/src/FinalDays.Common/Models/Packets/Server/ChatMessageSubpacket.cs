/*
 * Holds one chat line sent by the server and converts it to and from a Lidgren message. The layout
 * is a type byte, then a variable-length player id only for player messages, then the text. The
 * reading constructor and Write must keep the same order, because whether the id is present
 * depends on the type byte read first.
 */
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class ChatMessageSubpacket
    {
        public ChatMessageType MessageType { get; }
        public int PlayerId { get; }
        public string Message { get; }

        /// <summary>
        /// Used for messages not tied to a player, so PlayerId stays 0 and is never written.
        /// </summary>
        public ChatMessageSubpacket(ChatMessageType messageType, string message)
        {
            MessageType = messageType;
            Message = message;
        }

        public ChatMessageSubpacket(Player player, string message)
        {
            MessageType = ChatMessageType.PlayerMessage;
            PlayerId = player.Id;
            Message = message;
        }

        public ChatMessageSubpacket(NetIncomingMessage msg)
        {
            MessageType = (ChatMessageType)msg.ReadByte();
            if (MessageType == ChatMessageType.PlayerMessage)
                PlayerId = (int)msg.ReadVariableUInt32();

            Message = msg.ReadString();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write((byte)MessageType);
            if (MessageType == ChatMessageType.PlayerMessage)
                msg.WriteVariableUInt32((uint)PlayerId);

            msg.Write(Message);
        }

        public int RequiredCapacity
        {
            get
            {
                // Byte estimate: 1 for the type, up to 3 for the id, and 1 length byte plus one
                // byte per character. For example, a player message "hi" gives 1 + 3 + 1 + 2 = 7.
                int capacity = 1;
                if (MessageType == ChatMessageType.PlayerMessage)
                    capacity += 3;

                capacity += 1 + Message.Length;

                return capacity;
            }
        }
    }
}
