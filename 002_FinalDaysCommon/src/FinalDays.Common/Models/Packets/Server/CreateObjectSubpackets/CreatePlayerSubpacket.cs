/*
 * Create-object data for a player. It adds the name, colour index, perk type and dragging flag
 * after the common object fields handled by the base class.
 */
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Perks;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets
{
    public class CreatePlayerSubpacket : CreateObjectSubpacket
    {
        public string Name { get; }
        public int ColorIndex { get; }
        public PerkType PerkType { get; }
        public bool IsDragging { get; }

        public CreatePlayerSubpacket(Player player) : base(player)
        {
            Name = player.Name;
            ColorIndex = player.ColorIndex;
            PerkType = player.PerkDetail.PerkType;
            IsDragging = player.IsDragging;
        }

        public CreatePlayerSubpacket(NetIncomingMessage msg) : base(msg)
        {
            // Read in the same order as Write: name, colour, perk, dragging flag.
            Name = msg.ReadString();
            // Colour index uses 5 bits (0 to 31) and perk type uses 3 bits (0 to 7), so together
            // they fill one byte.
            ColorIndex = msg.ReadByte(5);
            PerkType = (PerkType) msg.ReadByte(3);
            IsDragging = msg.ReadBoolean();
        }

        public override void Write(NetOutgoingMessage msg)
        {
            base.Write(msg);
            
            msg.Write(Name);
            msg.Write((byte) ColorIndex, 5);
            msg.Write((byte) PerkType, 3);
            msg.Write(IsDragging);
        }

        /// <summary>
        /// The name counts as its length plus one byte, then two more bytes for colour, perk and
        /// the dragging flag.
        /// </summary>
        public override int RequiredCapacity =>
            base.RequiredCapacity + (1 + Name.Length) + 2;
    }
}
