/*
 * Feeds the physics updates that a client sends for shared objects into each object's physics
 * corrector, after the base dejitter buffer releases packets by client tick id. Updates for
 * unknown objects, or for objects where this player cannot obtain authority, are skipped.
 */
using FinalDays.Common.Models.Packets.Common;
using FinalDays.Common.Services.Network;
using FinalDays.Server.Models.GameObjects;
using FinalDays.Server.Services.GameObjects;
using FinalDays.Server.Services.Server;

namespace FinalDays.Server.Services.Network
{
    internal class PhysicsUpdatesBuffer : PacketDejitterBuffer<PhysicsUpdatesPacket>
    {
        private readonly GameServer _server;
        private readonly ServerPlayer _player;

        public PhysicsUpdatesBuffer(GameServer server, ServerPlayer player)
            : base(30, 2)
        {
            _server = server;
            _player = player;
        }

        protected override ushort GetTickId(PhysicsUpdatesPacket packet) => packet.ClientTickId;

        protected override void ProcessPacket(PhysicsUpdatesPacket packet)
        {
            foreach (var item in packet.PhysicsUpdates)
            {
                // Find object and check if range is correct
                var gameObject = _server.GameObjects.Find(item.ObjectId);
                if (gameObject == null)
                {
                    continue;
                }

                // Authority is requested before any correction, so a refused request leaves the
                // object unchanged.
                if (!(gameObject is GameObjects.AuthorityManager.IManageableAuthority manageable) ||
                    !manageable.AuthorityManager.RequestAuthority(_player))
                {
                    continue;
                }

                // Corrects object if applicable
                if (gameObject is Common.Services.PhysicsCorrector.ICorrectablePhysics correctable)
                {
                    // The correction is stamped with the packet's server tick id, not its client
                    // tick id.
                    correctable.PhysicsCorrector.ReceiveUpdate(
                        new Common.Services.PhysicsCorrector.PhysicsCorrectionData(packet.ServerTickId, item.PhysicsDetail));
                }
            }
        }
    }
}
