/*
 * Common fields for announcing a new game object over the network. These are type, enabled flag,
 * id and physics detail. One constructor copies them from a live object on the sender. The other
 * reads them from an incoming message in the same order that Write uses. Subclasses call these
 * base members before handling their own fields.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets
{
    public class CreateObjectSubpacket
    {
        public ObjectType ObjectType { get; }
        public int ObjectId { get; }
        public bool IsEnabled { get; }

        public Common.PhysicsDetailSubpacket PhysicsDetail { get; }

        public CreateObjectSubpacket(GameObject gameObject)
        {
            ObjectType = gameObject.ObjectType;
            ObjectId = gameObject.Id;
            IsEnabled = gameObject.IsEnabled;
            PhysicsDetail = new Common.PhysicsDetailSubpacket(gameObject);
        }

        public CreateObjectSubpacket(NetIncomingMessage msg)
        {
            // The type is written first in 7 bits. This lets PeekType read it without moving the
            // read position, so the factory can choose a subclass before decoding.
            ObjectType = (ObjectType) msg.ReadByte(7);
            
            IsEnabled = msg.ReadBoolean();
            // Sent as a variable-length unsigned integer, so smaller ids take fewer bytes.
            ObjectId = (int) msg.ReadVariableUInt32();

            PhysicsDetail = new Common.PhysicsDetailSubpacket(msg);
        }

        public virtual void Write(NetOutgoingMessage msg)
        {
            msg.Write((byte) ObjectType, 7);
            
            msg.Write(IsEnabled);
            msg.WriteVariableUInt32((uint) ObjectId);

            PhysicsDetail.Write(msg);
        }
        
        /// <summary>
        /// Estimated bytes: one for the 7-bit type, one for the flag, and two for the
        /// variable-length id, which covers ids below 16384.
        /// </summary>
        public virtual int RequiredCapacity => 1 + 1 + 2 + PhysicsDetail.RequiredCapacity;

        /// <summary>
        /// Reads the leading 7-bit type without moving the read position.
        /// </summary>
        public static ObjectType PeekType(NetIncomingMessage msg)
        {
            return (ObjectType) msg.PeekByte(7);
        }
    }
}
