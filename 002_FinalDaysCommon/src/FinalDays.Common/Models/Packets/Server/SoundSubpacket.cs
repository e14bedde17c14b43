/*
 * Describes one sound effect tied either to an owning object's id or to a fixed world position.
 * The type goes out first, with the SoundTypeCodeSizes coding, then a HasOwner flag that picks
 * between the owner id and the position. When a caller passes relativeId, the owner id is sent as
 * a non-negative gap from it, so sounds written in sequence need non-decreasing owner ids and the
 * reader must be given the same relativeId. ChangeSound lets the type be swapped after
 * construction.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using System;

namespace FinalDays.Common.Models.Packets.Server
{
    public class SoundSubpacket
    {
        public SoundEffectType SoundEffectType { get; private set; }

        public bool HasOwner { get; }
        public int OwnerId { get; }
        public Vector2 Position { get; }
        
        // Write the number as 2 bits - sounds are so limited in number there will never be need for 4 bits.
        private static readonly int[] SoundTypeCodeSizes = {2};

        public SoundSubpacket(SoundEffectType soundEffectType, GameObject owner)
        {
            SoundEffectType = soundEffectType;
            HasOwner = true;
            // Position stays at its default for owned sounds and is never written.
            OwnerId = owner.Id;
        }

        public SoundSubpacket(SoundEffectType soundEffectType, Vector2 position)
        {
            SoundEffectType = soundEffectType;
            HasOwner = false;
            OwnerId = 0;
            Position = position;
        }

        public void ChangeSound(SoundEffectType soundEffectType)
        {
            SoundEffectType = soundEffectType;
        }

        public SoundSubpacket(NetIncomingMessage msg, int? relativeId)
        {
            SoundEffectType = (SoundEffectType) msg.ReadVariableUInt32(SoundTypeCodeSizes);
            HasOwner = msg.ReadBoolean();
            if (HasOwner)
            {
                if (relativeId.HasValue)
                {
                    var deltaOwnerIdInt = (int) msg.ReadVariableUInt32(Constants.ObjectIdDeltaCodeSizes);
                    // Unlike object states there is no +1 here: a gap of 0 means the same owner,
                    // so several sounds from one object in a row are allowed. Owner 12 after 10 is
                    // sent as 2.
                    OwnerId = relativeId.Value + deltaOwnerIdInt;
                }
                else
                {
                    OwnerId = (int) msg.ReadVariableUInt32(Constants.ObjectIdCodeSizes);
                }
            }
            else
            {
                Position = msg.ReadAbsolutePosition(32);
            }
        }

        public void Write(NetOutgoingMessage msg, int? relativeId)
        {
            msg.WriteVariableInt((uint)SoundEffectType, SoundTypeCodeSizes);
            msg.Write(HasOwner);
            if (HasOwner)
            {
                if (relativeId.HasValue)
                {
                    // Only a smaller owner id throws; an id equal to the previous one is accepted.
                    if (OwnerId < relativeId.Value)
                    {
                        throw new Exception("Sounds ordered incorrectly");
                    }

                    var deltaOwnerIdInt = (uint)OwnerId - (uint)relativeId.Value;
                    msg.WriteVariableInt(deltaOwnerIdInt, Constants.ObjectIdDeltaCodeSizes);
                }
                else
                {
                    msg.WriteVariableInt((uint)OwnerId, Constants.ObjectIdCodeSizes);
                }
            }
            else
            {
                msg.WriteAbsolutePosition(Position, 32);
            }
        }

        /// <summary>
        /// Estimates 1 byte for the flag plus 3 for an owner id or 4 for a position.
        /// </summary>
        public int RequiredCapacity =>
            // Boolean: HasOwner = 1 byte
            1
            + (HasOwner
            // OwnerId = 3 bytes
            ? 3
            // Position = 4 bytes
            : 4);
    }
}
