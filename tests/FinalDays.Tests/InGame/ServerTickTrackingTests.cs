using System;
using System.Runtime.CompilerServices;
using FinalDays.Client.Services.Network;
using FinalDays.Client.Services.World;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Packets.Common;
using Xunit;

namespace FinalDays.Tests.InGame
{
    /// <summary>
    /// GameWorld needs a GraphicsDevice (Camera reads its viewport, WorldRenderer makes render targets), so the parts
    /// it owns are tested over a GameWorld whose constructor has not run: only the members a test sets are there.
    /// </summary>
    internal static class BareGameWorld
    {
        public static GameWorld Create(ServerTickManager serverTickManager = null)
        {
            var world = (GameWorld)RuntimeHelpers.GetUninitializedObject(typeof(GameWorld));
            typeof(GameWorld).GetProperty(nameof(GameWorld.ServerTickManager)).SetValue(world, serverTickManager);
            return world;
        }
    }

    public class ServerTickTrackingTests
    {
        private readonly ServerTickManager _ticks = new ServerTickManager(98);

        [Fact]
        public void CountsTheTicksBetweenServerUpdates_AndTheTicksOfLostUpdates_AcrossTheWrap()
        {
            _ticks.Receive(65530, 7);
            _ticks.Receive(65532, 8);
            _ticks.Receive(2, 9);

            Assert.Equal((2 + 2, 4), (_ticks.ReceivedTicks, _ticks.LostTicks));
            Assert.Equal(8, _ticks.TotalTicks);
            Assert.Equal((ushort)2, _ticks.LastReceivedTickId);
            Assert.Equal((ushort)9, _ticks.ClientTickId);
        }

        [Fact]
        public void ServerTickRunsOnWithTheClientsFrames_AndIsSetBackToEachUpdatesTick()
        {
            _ticks.Receive(100, 1);
            _ticks.Increment();
            _ticks.Increment();
            _ticks.Increment();
            Assert.Equal((ushort)103, _ticks.TickId);

            _ticks.Receive(102, 2);

            Assert.Equal((ushort)102, _ticks.TickId);
            Assert.Equal(2, _ticks.ReceivedTicks);
        }

        private static PhysicsUpdatesPacket ServerUpdate(ushort serverTick)
        {
            var packet = new PhysicsUpdatesPacket(0);
            packet.Initialise(serverTick, (ushort)(serverTick / 2), Array.Empty<GameObject>());
            return packet;
        }

        [Fact]
        public void PhysicsUpdatesBuffer_WaitsOutALostUpdate_ThenCountsItsTicksAsLost()
        {
            var buffer = new PhysicsUpdatesBuffer(BareGameWorld.Create(_ticks));

            buffer.Receive(ServerUpdate(100));
            buffer.Apply();
            buffer.Receive(ServerUpdate(102));
            buffer.Apply();
            buffer.Receive(ServerUpdate(106));
            buffer.Apply();
            Assert.Equal((ushort)102, _ticks.LastReceivedTickId);
            buffer.Apply();

            Assert.Equal((ushort)106, _ticks.LastReceivedTickId);
            Assert.Equal((4, 2), (_ticks.ReceivedTicks, _ticks.LostTicks));
        }

        [Fact]
        public void PhysicsUpdatesBuffer_UpdateDroppedToCatchUp_StillReachesTheServerTick()
        {
            var buffer = new PhysicsUpdatesBuffer(BareGameWorld.Create(_ticks));
            buffer.Receive(ServerUpdate(100));
            buffer.Apply();
            for (ushort tick = 102; tick <= 110; tick += 2)
            {
                buffer.Receive(ServerUpdate(tick));
            }

            buffer.Apply();

            Assert.Equal(1, buffer.DropCount);
            Assert.Equal((ushort)104, _ticks.TickId);
            Assert.Equal((4, 0), (_ticks.ReceivedTicks, _ticks.LostTicks));
        }
    }
}
