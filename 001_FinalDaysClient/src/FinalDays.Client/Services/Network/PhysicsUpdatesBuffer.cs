/*
 * Holds physics update packets in a dejitter buffer keyed by server tick id and applies them to
 * the game world when they are released. Each applied packet first reports its server and client
 * tick ids to the tick manager, then updates the game objects, one per sub-update.
 */
using FinalDays.Client.Services.World;
using FinalDays.Common.Models.Packets.Common;
using FinalDays.Common.Services.Network;

namespace FinalDays.Client.Services.Network
{
    internal class PhysicsUpdatesBuffer : PacketDejitterBuffer<PhysicsUpdatesPacket>
    {
        private readonly GameWorld _gameWorld;

        /// <summary>
        /// The constructor arguments are passed unchanged to the base buffer.
        /// </summary>
        public PhysicsUpdatesBuffer(GameWorld gameWorld) : base(30, 2)
        {
            _gameWorld = gameWorld;
        }

        /// <summary>
        /// A dropped packet is still applied rather than discarded, so its object updates reach the
        /// world.
        /// </summary>
        protected override void DropPacket(PhysicsUpdatesPacket packet)
        {
            ProcessPacket(packet);
        }

        protected override ushort GetTickId(PhysicsUpdatesPacket packet)
        {
            // The server tick id is the key by which the base buffer orders packets.
            return packet.ServerTickId;
        }

        protected override void ProcessPacket(PhysicsUpdatesPacket packet)
        {
            // Tick ids are reported before the object updates are applied.
            _gameWorld.ServerTickManager.Receive(packet.ServerTickId, packet.ClientTickId);

            foreach (var subPacket in packet.PhysicsUpdates)
            {
                _gameWorld.GameObjects.Update(subPacket);
            }
        }
    }
}
