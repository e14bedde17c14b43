/*
 * Encodes one object's id and state. The id is written either in full or as a gap from the
 * previous entry's id, and the state takes four bits. ObjectStatesPacket supplies that previous id
 * as relativeId to both Write and the reading constructor, so entries must be read in the same
 * order they were written.
 */
using FinalDays.Common.Definitions;
using Lidgren.Network;
using FinalDays.Common.Extensions;
using System;

namespace FinalDays.Common.Models.Packets.Server
{
    /// <summary>
    /// Object IDs are subsequently delta-coded to save bandwidth. This means that you should not shuffle or remove these entries.
    /// </summary>
    public class ObjectStateSubpacket
    {
        public int ObjectId { get; }
        public ObjectState State { get; }


        /// <summary>
        /// Four bits for the state, so only ObjectState values 0 to 15 survive the round trip.
        /// </summary>
        private const int StateSize = 4;

        public ObjectStateSubpacket(int objectId, ObjectState state)
        {
            ObjectId = objectId;
            State = state;
        }

        public ObjectStateSubpacket(NetIncomingMessage msg, int? relativeId)
        {
            if (relativeId.HasValue)
            {
                var deltaObjectIdInt = (int) msg.ReadVariableUInt32(Constants.ObjectIdDeltaCodeSizes);
                // The gap is stored minus one because ids strictly increase. After id 10, id 11 is
                // sent as 0 and id 15 as 4, and this line rebuilds 10 + 4 + 1 = 15.
                ObjectId = relativeId.Value + deltaObjectIdInt + 1;
            }
            else
            {
                ObjectId = (int) msg.ReadVariableUInt32(Constants.ObjectIdCodeSizes);
            }
            State = (ObjectState)msg.ReadByte(StateSize);
        }

        public void Write(NetOutgoingMessage msg, int? relativeId)
        {
            if (relativeId.HasValue)
            {
                // An equal or smaller id throws, so each id must be strictly greater than the one
                // before it.
                if (ObjectId <= relativeId.Value)
                {
                    throw new Exception("Object states ordered incorrectly!");
                }
                var deltaObjectIdInt = (uint)ObjectId - (uint)relativeId.Value - 1;
                msg.WriteVariableInt(deltaObjectIdInt, Constants.ObjectIdDeltaCodeSizes);
            }
            else
            {
                msg.WriteVariableInt((uint)ObjectId, Constants.ObjectIdCodeSizes);
            }
            msg.Write((byte)State, StateSize);
        }

        /// <summary>
        /// Assumes 20 bits for the id plus 4 for the state; BytesToHoldBits(24) gives 3 bytes.
        /// </summary>
        public int RequiredCapacity => NetUtility.BytesToHoldBits(
            // object id
            20 
            + StateSize);
    }
}
