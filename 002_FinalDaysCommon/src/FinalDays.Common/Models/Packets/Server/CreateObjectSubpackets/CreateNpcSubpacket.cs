/*
 * Create-object data for an NPC. It adds the NPC type and two flags after the common object fields
 * handled by the base class.
 */
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.GameObjects.Npcs;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets
{
    public class CreateNpcSubpacket : CreateObjectSubpacket
    {
        /// <summary>
        /// NpcType travels in 6 bits, so only values 0 to 63 can be sent.
        /// </summary>
        private const int TypeSize = 6;

        public NpcType Type { get; }
        public bool HasTeleported { get; }
        public bool HasEnraged { get; }
        
        public CreateNpcSubpacket(Npc npc) : base(npc)
        {
            Type = npc.Type;
            HasTeleported = npc.HasTeleported;
            HasEnraged = npc.HasEnraged;
        }

        /// <summary>
        /// Fields are read in Write's order after the base fields: type, then the teleported flag,
        /// then the enraged flag.
        /// </summary>
        public CreateNpcSubpacket(NetIncomingMessage msg) : base(msg)
        {
            Type = (NpcType) msg.ReadByte(TypeSize);
            HasTeleported = msg.ReadBoolean();
            HasEnraged = msg.ReadBoolean();
        }

        public override void Write(NetOutgoingMessage msg)
        {
            base.Write(msg);

            msg.Write((byte) Type, TypeSize);
            msg.Write(HasTeleported);
            msg.Write(HasEnraged);
        }

        /// <summary>
        /// Reserves two bytes for the 6-bit type and the two 1-bit flags.
        /// </summary>
        public override int RequiredCapacity => base.RequiredCapacity + 1 + 1;
    }
}
