/*
 * Holds one object's entry inside a physics updates packet: the object id and its PhysicsDetail.
 * The id is written in one of two ways. It is written as an absolute value, or, when a previous id
 * is given, as the gap from that id minus one. Delta coding needs ids in strictly ascending order,
 * which CompareTo supports by sorting on ObjectId. Instances can be reused through Initialise, and
 * their PhysicsDetail is kept between uses.
 */
using System;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Common
{
    public class PhysicsUpdateSubpacket : IComparable<PhysicsUpdateSubpacket>
    {        
        public ushort ClientTickId { get; private set; }

        public int ObjectId { get; private set; }        

        public PhysicsDetailSubpacket PhysicsDetail { get; private set; }
        
        public PhysicsUpdateSubpacket()
        {
        }
        
        public void Initialise(GameObject gameObject, ushort clientTickId)
        {
            // The client tick is stored on each entry from the packet's own value and is not
            // written per entry.
            ClientTickId = clientTickId;

            ObjectId = gameObject.Id;

            // The existing detail object is reused when there is one, so pooled entries don't
            // allocate again.
            if (PhysicsDetail == null)
            {
                PhysicsDetail = new PhysicsDetailSubpacket(gameObject);
            }
            else
            {
                PhysicsDetail.Initialise(gameObject);
            }
        }

        public PhysicsUpdateSubpacket(NetIncomingMessage msg, ushort clientTickId, Vector2? relativeTo, int? relativeId)
        {
            ClientTickId = clientTickId;
            
            if (relativeId != null)
            {
                // Example: a previous id of 40 and a coded value of 2 give 40 + 2 + 1 = 43. The
                // extra 1 is there because consecutive ids are never equal.
                ObjectId = relativeId.Value + (int)msg.ReadVariableUInt32(Constants.ObjectIdDeltaCodeSizes) + 1;
            }
            else
            {
                ObjectId = (int)msg.ReadVariableUInt32(Constants.ObjectIdCodeSizes);
            }

            PhysicsDetail = new PhysicsDetailSubpacket(msg, relativeTo);
        }        

        public void Write(NetOutgoingMessage msg, Vector2? relativeTo, int? relativeId)
        {
            if (relativeId != null)
            {
                if (ObjectId < relativeId.Value)
                {
                    // Ids must strictly increase along the delta chain. A smaller id would make
                    // the coded gap negative before it is cast to uint.
                    throw new Exception($"Physics updates ordered incorrectly! (ID {ObjectId} < {relativeId.Value})");
                }

                if (ObjectId == relativeId.Value)
                {
                    // An equal id would make the gap −1, so duplicates are rejected here.
                    throw new Exception($"Physics updates contains a duplicate! (ID {ObjectId})");
                }

                // Example: previous id 40 and this id 43 give a coded value of 43 − 40 − 1 = 2,
                // the value the reader turns back into 43.
                msg.WriteVariableInt((uint)(ObjectId - relativeId.Value - 1), Constants.ObjectIdDeltaCodeSizes);
            }
            else
            {
                msg.WriteVariableInt((uint)ObjectId, Constants.ObjectIdCodeSizes);
            }
                        
            PhysicsDetail.Write(msg, relativeTo);
        }
                       
        /// <summary>
        /// Orders entries by ObjectId alone. PhysicsUpdatesPacket relies on this through its
        /// default comparer sort.
        /// </summary>
        public int CompareTo(PhysicsUpdateSubpacket other)
        {
            if (ObjectId < other.ObjectId)
            {
                return -1;
            }
            else if (ObjectId > other.ObjectId)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Three bytes are allowed for the id, added to the detail's own size.
        /// </summary>
        public int RequiredCapacity => 3 + PhysicsDetail.RequiredCapacity;
    }
}
