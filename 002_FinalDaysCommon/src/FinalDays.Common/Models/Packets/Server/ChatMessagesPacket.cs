using System.Collections.Generic;
using System.Linq;
using Lidgren.Network;
using FinalDays.Common.Extensions;
using System;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    /// <summary>
    /// Reliable and ordered. This is how players in game communicate with each other.
    /// </summary>
    public class ChatMessagesPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.ChatMessages;
        /// <summary>
        /// Chat packets are delivered in the order they were sent, independent of other channels.
        /// </summary>
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.Chat;

        public IList<ChatMessageSubpacket> Messages { get; }
        private readonly INetCompression _netCompression;

        /// <summary>
        /// The messages are copied into a new list, so later changes to the caller's sequence are
        /// not sent.
        /// </summary>
        public ChatMessagesPacket(IEnumerable<ChatMessageSubpacket> messages, INetCompression netCompression)
        {
            _netCompression = netCompression;
            Messages = messages.ToList();
        }

        public ChatMessagesPacket(NetIncomingMessage msg)
        {
            var count = (int)msg.ReadVariableUInt32();
            // A count above int.MaxValue turns negative in the cast, and Math.Max then keeps the
            // capacity at zero. Capping by the bits left stops a large count from pre-allocating a
            // huge list. The loop still reads count entries.
            Messages = new List<ChatMessageSubpacket>(Math.Max(0, (int)Math.Min(count, msg.LengthBits - msg.Position)));

            for (var i = 0; i < count; i++)
            {
                Messages.Add(new ChatMessageSubpacket(msg));
            }
        }

        /// <summary>
        /// The reading constructor expects the count first, then each message in order. Compression
        /// runs last, after the whole payload is in msg.
        /// </summary>
        public void Write(NetOutgoingMessage msg)
        {
            // Write the number of Messages we will send
            // It is a var int (vuint), so it might be only 1 or 2 bytes.
            msg.WriteVariableUInt32((uint)Messages.Count);

            foreach (var messageSubpacket in Messages)
            {
                messageSubpacket.Write(msg);
            }

            // Try to compress and store the results in msg if it is successful
            _netCompression.TryCompress(msg);
        }

        public int RequiredCapacity
        {
            get
            {
                // 1 byte for the count of messages
                var requiredCapacity = 1;

                foreach (var message in Messages)
                {
                    requiredCapacity += message.RequiredCapacity;
                }

                return requiredCapacity;
            }
        }
    }
}
