/*
 * Adds the burning object's id and a burn duration to the basic splat. When it is created on the
 * server, the position comes from the owner's body.
 */
using Microsoft.Xna.Framework;
using System;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using static FinalDays.Common.Definitions.Constants;

namespace FinalDays.Common.Models.Packets.Server.SplatSubpackets
{
    public class FireSplatSubpacket : SplatSubpacket
    {
        public int OwnerId { get; }
        public float Duration { get; }

        public FireSplatSubpacket(GameObject owner, float duration) :
            base(SplatType.Fire, owner.Body.Position)
        {
            OwnerId = owner.Id;
            Duration = duration;
        }

        public FireSplatSubpacket(NetIncomingMessage msg, Vector2? relativeTo) : base(msg, relativeTo)
        {
            // The owner id uses the shared object-id code sizes, the same ones Write passes.
            OwnerId = (int)msg.ReadVariableUInt32(ObjectIdCodeSizes);
            // The duration travels as whole sixtieths of a second: 2.5 seconds is sent as 150 and
            // read back as 2.5.
            Duration = msg.ReadVariableUInt32() / 60.0f;
        }

        public override void Write(NetOutgoingMessage msg, Vector2? relativeTo)
        {
            base.Write(msg, relativeTo);
            msg.WriteVariableInt((uint)OwnerId, ObjectIdCodeSizes);
            // Convert.ToUInt32 rounds to the nearest sixtieth and throws OverflowException for a
            // negative duration.
            msg.WriteVariableUInt32(Convert.ToUInt32(Duration * 60));
        }

        public override int RequiredCapacity => base.RequiredCapacity + 3 + 2;
    }
}
