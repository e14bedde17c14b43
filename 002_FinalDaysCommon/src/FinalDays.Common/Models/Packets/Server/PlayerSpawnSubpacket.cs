/*
 * Records a player's spawn as the object id, the body position written as an absolute position
 * with 32 as its bit argument, and whether the player was already active. It has no packet type or
 * channel of its own, so it is read and written as part of an enclosing message.
 */
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Microsoft.Xna.Framework;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class PlayerSpawnSubpacket
    {
        public int ObjectId { get; }
        public Vector2 Position { get; }
        public bool WasActive { get; }

        public PlayerSpawnSubpacket(Player player, bool wasActive = false)
        {
            ObjectId = player.Id;
            // The position is captured from the player's body when this is constructed, not when
            // it is written.
            Position = player.Body.Position;
            WasActive = wasActive;
        }

        public PlayerSpawnSubpacket(NetIncomingMessage msg)
        {
            ObjectId = (int)msg.ReadVariableUInt32();
            Position = msg.ReadAbsolutePosition(32);
            WasActive = msg.ReadBoolean();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.WriteVariableUInt32((uint)ObjectId);
            msg.WriteAbsolutePosition(Position, 32);
            msg.Write(WasActive);
        }

        /// <summary>
        /// 8-byte estimate covering the id, the packed position and the flag.
        /// </summary>
        public int RequiredCapacity => 8;
    }
}
