using System.Collections.Generic;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Services.Network;
using Xunit;

namespace FinalDays.Tests.Common
{
    public class PacketDejitterBufferTests
    {
        /// <summary>As the server's PlayerInputsBuffer: 60 Hz, one tick per packet.</summary>
        private sealed class InputsBuffer : PacketDejitterBuffer<PlayerInputsPacket>
        {
            public readonly List<ushort> Processed = new List<ushort>();
            public readonly List<ushort> Dropped = new List<ushort>();
            public readonly List<(ushort Packet, ushort Tick)> EarlierDataRequests = new List<(ushort, ushort)>();

            public InputsBuffer() : base(60, 1)
            {
            }

            public void Receive(ushort tickId)
            {
                PlayerInputsPacket packet = PlayerInputsPacket.CreateDummy();
                packet.InitialiseDummy(tickId, 0);
                Receive(packet);
            }

            protected override ushort GetTickId(PlayerInputsPacket packet) => packet.TickId;

            protected override void ProcessPacket(PlayerInputsPacket packet) => Processed.Add(packet.TickId);

            protected override void DropPacket(PlayerInputsPacket packet) => Dropped.Add(packet.TickId);

            protected override bool TryProcessEarlierData(PlayerInputsPacket packet, ushort tickId)
            {
                EarlierDataRequests.Add((packet.TickId, tickId));
                return true;
            }
        }

        private readonly InputsBuffer _buffer = new InputsBuffer();

        [Fact]
        public void AppliesPacketsInTickOrder_AcrossTheWrap_IgnoringLateAndDuplicatePackets()
        {
            _buffer.Receive(65534);
            _buffer.Apply();
            _buffer.Receive(0);
            _buffer.Receive(65535);
            _buffer.Receive(65534); // late
            _buffer.Receive(0);     // duplicate
            _buffer.Apply();
            _buffer.Apply();
            _buffer.Apply();        // nothing left: waits

            Assert.Equal(new ushort[] { 65534, 65535, 0 }, _buffer.Processed);
            Assert.Equal(1, _buffer.WaitCount);
            Assert.Equal(0, _buffer.MissCount);
        }

        [Fact]
        public void LostPacket_IsFilledFromTheNextPacketsEarlierData()
        {
            _buffer.Receive(10);
            _buffer.Apply();
            _buffer.Receive(12);
            _buffer.Apply();
            _buffer.Apply();

            Assert.Equal(new ushort[] { 10, 12 }, _buffer.Processed);
            Assert.Equal(new[] { ((ushort)12, (ushort)11) }, _buffer.EarlierDataRequests);
            Assert.Equal((1, 1), (_buffer.MissCount, _buffer.RecoverCount));
        }

        [Fact]
        public void BacklogBeyondTheTarget_IsCaughtUpByDroppingTheOldest()
        {
            _buffer.Receive(10);
            _buffer.Apply();
            for (ushort tick = 11; tick <= 15; tick++)
            {
                _buffer.Receive(tick);
            }
            _buffer.Apply();
            _buffer.Apply();

            Assert.Equal(new ushort[] { 11, 13 }, _buffer.Dropped);
            Assert.Equal(new ushort[] { 10, 12, 14 }, _buffer.Processed);
            Assert.Equal(2, _buffer.DropCount);
        }

        [Fact]
        public void ApplyUpToATick_DropsOlderPacketsAndProcessesThatTick()
        {
            for (ushort tick = 10; tick <= 14; tick++)
            {
                _buffer.Receive(tick);
            }

            _buffer.Apply(12);
            _buffer.Apply(12);

            Assert.Equal(new ushort[] { 10, 11 }, _buffer.Dropped);
            Assert.Equal(new ushort[] { 12 }, _buffer.Processed);
            Assert.Equal(2, _buffer.CurrentBufferSize);
        }
    }
}
