/*
 * Buffers a client's input packets by tick id and hands them to the player. Released packets are
 * applied, dropped ones still report their tick, and late ones go to the player's earlier-update
 * path.
 */
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Services.Network;
using FinalDays.Server.Models.GameObjects;

namespace FinalDays.Server.Services.Network
{
    internal class PlayerInputsBuffer : PacketDejitterBuffer<PlayerInputsPacket>
    {
        private readonly NetPlayer _player;

        public PlayerInputsBuffer(NetPlayer player)
            : base(60, 1)
        {
            _player = player;
        }

        protected override void DropPacket(PlayerInputsPacket packet) => _player.ReceivedTick(packet.TickId);

        protected override bool TryProcessEarlierData(PlayerInputsPacket packet, ushort tickId) => _player.TryApplyEarlierClientUpdate(packet, tickId);

        protected override ushort GetTickId(PlayerInputsPacket packet) => packet.TickId;

        protected override void ProcessPacket(PlayerInputsPacket packet) => _player.ApplyClientUpdate(packet);
    }
}
