/*
 * Carries one attack from client to server: the attacker's position, weapon type and a list of
 * collision subpackets. One constructor snapshots a player and its collision results, and the
 * other rebuilds the same fields from a message in the exact order Write emits them.
 * RequiredCapacity adds each subpacket's own estimate to a fixed header size.
 */
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Client
{
    public class AttackPacket : IPacket
    {
        public byte PacketTypeId => (byte)ClientPacketType.Attack;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableUnordered;
        public int SequenceChannel => 0;

        public Vector2 Origin { get; }
        public Weapons.WeaponType WeaponType { get; }
        public List<CollisionDetailSubpacket> CollisionDetails { get; }

        public AttackPacket(GameObjects.Player player, IEnumerable<CollisionDetail> collisionDetails)
        {
            Origin = player.Body.Position;
            WeaponType = player.CurrentWeapon.Type;
            CollisionDetails = collisionDetails.Select(cd => new CollisionDetailSubpacket(cd)).ToList();
        }

        public AttackPacket(NetIncomingMessage msg)
        {
            Origin = msg.ReadAbsolutePosition();
            // The weapon type takes only 4 bits, so its value must lie between 0 and 15 to survive
            // the round trip.
            WeaponType = (Weapons.WeaponType) msg.ReadByte(4);

            // The count also takes 4 bits, so one packet can describe at most 15 collision
            // details; Write uses the same width, which keeps the reader aligned.
            var collisionDetailsCount = msg.ReadByte(4);
            CollisionDetails = new List<CollisionDetailSubpacket>(collisionDetailsCount);
            for (var i = 0; i < collisionDetailsCount; i++)
            {
                CollisionDetails.Add(new CollisionDetailSubpacket(msg));
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteAbsolutePosition(Origin);
            msg.Write((byte) WeaponType, 4);
            msg.Write((byte) CollisionDetails.Count, 4);
            foreach (var cd in CollisionDetails)
            {
                cd.Write(msg);
            }
        }

        public int RequiredCapacity
        {
            get
            {
                // Fixed 5 bytes before the subpackets, each of which then adds 5 or 7 depending on
                // whether it hit a target.
                var capacity = 5;
                foreach (var cd in CollisionDetails)
                {
                    capacity += cd.RequiredCapacity;
                }

                return capacity;
            }
        }
    }
}
