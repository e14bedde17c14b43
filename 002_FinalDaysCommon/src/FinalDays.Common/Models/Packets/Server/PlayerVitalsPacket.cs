/*
 * Sends the local player's own health, armour and solo bonus, reliable sequenced on its own
 * channel so that stale copies are dropped. Health and armour go as single bytes. The bonus is
 * scaled by BonusMultiplier and sent as a small variable int.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using System;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class PlayerVitalsPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.PlayerVitals;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableSequenced;
        public int SequenceChannel => (int)ServerSequencedChannel.PlayerVitals;

        // Should all be bytes; no need for floating point
        public int Health { get; }
        public int Armour { get; }
        public float SoloBonus { get; }

        /// <summary>
        /// The bonus travels in steps of 1/20 = 0.05. A bonus of 1.5 is sent as 30 and read back as
        /// 30 / 20 = 1.5, while 1.53 rounds to 31 and arrives as 1.55.
        /// </summary>
        private const float BonusMultiplier = 20f;

        public PlayerVitalsPacket(Player player)
        {
            Health = player.Health;
            Armour = player.Armour;
            SoloBonus = player.SoloBonus;
        }

        public PlayerVitalsPacket(NetIncomingMessage msg)
        {
            Health = msg.ReadByte();
            Armour = msg.ReadByte();
            SoloBonus = (float)msg.ReadVariableUInt32(LidgrenNetworkExtensions.NibbleCodeSize) / BonusMultiplier;
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write((byte)Health);
            msg.Write((byte)Armour);
            // scale up the bonus for variable int encoding - see BonusMultiplier
            msg.WriteVariableInt(Convert.ToUInt32(SoloBonus * BonusMultiplier), LidgrenNetworkExtensions.NibbleCodeSize);
        }

        public int RequiredCapacity =>
            // 3 bytes: 1 for health, 1 for armour and 1 for soloBonus
            3;
    }
}
