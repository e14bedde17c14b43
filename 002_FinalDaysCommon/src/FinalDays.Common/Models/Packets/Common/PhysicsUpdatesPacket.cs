/*
 * Unreliable packet that holds physics snapshots for many objects, tagged with a server tick and a
 * client tick. Initialise fills the list from a pool of reused subpackets. It then moves the entry
 * whose position is closest in total to all the others to the front, and sorts the rest by
 * ObjectId. Write sends entry 0 with an absolute position and id. Every later position is sent
 * relative to entry 0's quantised position. Ids from the third entry on are sent as gaps from the
 * previous id, which is why only the tail is sorted. The reading constructor follows the same
 * chain, so writer and reader must handle the origin and the previous id in the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Common
{
    public class PhysicsUpdatesPacket : IPacket
    {
        /// <summary>
        /// This pool holds subpackets from the previous Initialise so their objects can be reused.
        /// </summary>
        private readonly List<PhysicsUpdateSubpacket> _updatePool;
        
        public byte PacketTypeId => (byte)CommonPacketType.PhysicsUpdates;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.Unreliable;

        public int SequenceChannel => 0;

        public ushort ServerTickId { get; private set; }

        public ushort ClientTickId { get; private set; }
        
        public List<PhysicsUpdateSubpacket> PhysicsUpdates { get; }

        /// <summary>
        /// Both lists are given the same starting capacity to reduce growth when the packet is
        /// refilled.
        /// </summary>
        public PhysicsUpdatesPacket(int capacity)
        {
            PhysicsUpdates = new List<PhysicsUpdateSubpacket>(capacity);

            _updatePool = new List<PhysicsUpdateSubpacket>(capacity);
        }

        public void Initialise(ushort serverTickId, ushort clientTickId, IEnumerable<GameObject> gameObjects)
        {
            ServerTickId = serverTickId;

            ClientTickId = clientTickId;

            // Uses the input directly when it is already a list, so the sequence is enumerated
            // only once.
            var list = gameObjects as IList<GameObject> ?? gameObjects.ToList();

            // The current entries go into the pool before the list is cleared, so
            // CreatePhysicsUpdate can take them back.
            _updatePool.AddFrom(PhysicsUpdates);

            PhysicsUpdates.Clear();

            // With no objects, the packet keeps its new tick ids and an empty list, and Write
            // sends a count of zero.
            if (list.IsEmpty())
            {
                return;
            }

            foreach (GameObject item in list)
            {
                // ClientTickId is already set above, so each entry created here gets this call's
                // value.
                PhysicsUpdates.Add(CreatePhysicsUpdate(item));
            }

            // With one or two entries no reordering is needed. Two entries have the same total
            // distance to each other, and neither of them is delta-coded.
            if (PhysicsUpdates.Count > 2)
            {
                int updateIdx = FindIndexOfUpdateClosestToAllOtherUpdates();

                SetOriginIndex(updateIdx);

                // Sorting from index 1 with a null comparer uses CompareTo, so entries after the
                // origin are in ascending id order, as the delta coding needs.
                PhysicsUpdates.Sort(1, PhysicsUpdates.Count - 1, null);
            }
        }

        private PhysicsUpdateSubpacket CreatePhysicsUpdate(GameObject gameObject)
        {
            PhysicsUpdateSubpacket update;

            if (_updatePool.Count > 0)
            {
                int lastIdx = _updatePool.Count - 1;

                // Taking from the end of the pool avoids shifting the list.
                update = _updatePool[lastIdx];

                _updatePool.RemoveAt(lastIdx);
            }
            else
            {
                update = new PhysicsUpdateSubpacket();
            }

            update.Initialise(gameObject, ClientTickId);

            return update;
        }
        
        /// <summary>
        /// For each entry, sums the Manhattan distances to all other entries and returns the index
        /// with the smallest sum, which takes O(n²) time. Because the test uses a strict &lt;, the
        /// earliest index wins a tie. Example: x positions 0, 1 and 10 on the same y give sums of
        /// 11, 10 and 19, so index 1 is returned.
        /// </summary>
        private int FindIndexOfUpdateClosestToAllOtherUpdates()
        {
            float leastTotalDistance = float.MaxValue;
            int bestIdx = -1;

            for (int i = 0; i < PhysicsUpdates.Count; ++i)
            {
                var updateA = PhysicsUpdates[i].PhysicsDetail;
                float totalDistance = 0.0f;

                for (int j = 0; j < PhysicsUpdates.Count; ++j)
                {
                    if (j != i)
                    {
                        var updateB = PhysicsUpdates[j].PhysicsDetail;
                        totalDistance += Math.Abs(updateA.Position.X - updateB.Position.X) +
                                      Math.Abs(updateA.Position.Y - updateB.Position.Y);
                    }
                }

                if (totalDistance < leastTotalDistance)
                {
                    leastTotalDistance = totalDistance;
                    bestIdx = i;
                }
            }

            return bestIdx;
        }

        /// <summary>
        /// Swaps the chosen entry into slot 0 so it becomes the origin. Slot 0 is left as it is
        /// when it is already the choice.
        /// </summary>
        private void SetOriginIndex(int index)
        {
            if (index == 0)
            {
                return;
            }

            var originUpdate = PhysicsUpdates[0];

            PhysicsUpdates[0] = PhysicsUpdates[index];
            PhysicsUpdates[index] = originUpdate;
        }        

        /// <summary>
        /// Reads the header in the same order Write sends it: server tick, client tick, one-byte
        /// count.
        /// </summary>
        public PhysicsUpdatesPacket(NetIncomingMessage msg)
        {            
            ServerTickId = msg.ReadUInt16();

            ClientTickId = msg.ReadUInt16();

            // The count fits in one byte, so at most 255 entries can be described.
            int count = msg.ReadByte();

            PhysicsUpdates = new List<PhysicsUpdateSubpacket>(count);

            Vector2? relativeTo = null;
            int? relativeId = null;

            for (int i = 0; i < count; ++i)
            {
                var update = new PhysicsUpdateSubpacket(msg, ClientTickId, relativeTo, relativeId);

                PhysicsUpdates.Add(update);

                // The first decoded entry becomes the origin for all later positions. From the
                // second entry on, each id becomes the base for the next one.
                if (relativeTo == null)
                {
                    relativeTo = update.PhysicsDetail.Position;
                }
                else
                {
                    relativeId = update.ObjectId;
                }
            }
        }

        public void Write(NetOutgoingMessage msg)
        {            
            msg.Write(ServerTickId);

            msg.Write(ClientTickId);

            // Only the low byte of the count is written, so the list must stay at 255 entries or
            // fewer for the reader to see them all.
            msg.Write((byte)PhysicsUpdates.Count);

            Vector2? relativeTo = null;
            int? relativeId = null;

            foreach (var update in PhysicsUpdates)
            {
                update.Write(msg, relativeTo, relativeId);

                if (relativeTo == null)
                {
                    // The origin is snapped to the 1/32 grid, so the writer subtracts the same
                    // value the reader adds back.
                    relativeTo = PhysicsDetailSubpacket.QuantizePosition(update.PhysicsDetail.Position);
                }
                else
                {
                    // From the second entry on, the id just written becomes the base for the next
                    // delta.
                    relativeId = update.ObjectId;
                }
            }
        }

        public int RequiredCapacity
        {
            get
            {
                // Five bytes for the header: two ticks of two bytes each, plus the one-byte count.
                var capacity = 5;

                foreach (var update in PhysicsUpdates)
                {
                    capacity += update.RequiredCapacity;
                }

                return capacity;
            }
        }
    }
}
