/*
 * Create-object data for a grenade. It adds the beep interval and the time until the next beep to
 * the common fields that the base class writes and reads first.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets
{
    public class CreateGrenadeSubpacket : CreateObjectSubpacket
    {
        public float BeepInterval { get; }
        public float NextBeepDueIn { get; }
        
        public CreateGrenadeSubpacket(Grenade grenade) : base(grenade)
        {
            BeepInterval = grenade.BeepInterval;
            NextBeepDueIn = grenade.NextBeepDueIn;
        }

        public CreateGrenadeSubpacket(NetIncomingMessage msg) : base(msg)
        {
            // Each timing is quantized to 8 bits over 0 to 1, in steps of 1/255. Range, bit count
            // and order must match Write.
            BeepInterval = msg.ReadRangedFloatingPoint(0f, 1f, 8);
            NextBeepDueIn = msg.ReadRangedFloatingPoint(0f, 1f, 8);
        }

        public override void Write(NetOutgoingMessage msg)
        {
            base.Write(msg);
            
            msg.WriteRangedFloatingPoint(BeepInterval, 0, 1, 8);
            msg.WriteRangedFloatingPoint(NextBeepDueIn, 0, 1, 8);
        }

        /// <summary>
        /// One byte for each 8-bit timing.
        /// </summary>
        public override int RequiredCapacity => 
            base.RequiredCapacity + 1 + 1;
    }
}
