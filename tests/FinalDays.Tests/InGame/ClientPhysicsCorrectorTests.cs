using FarseerPhysics.Dynamics;
using FinalDays.Common.Services;
using FinalDays.Common.Services.PhysicsCorrector;
using Microsoft.Xna.Framework;
using Xunit;

namespace FinalDays.Tests.InGame
{
    /// <summary>
    /// The client's correctors for objects it simulates ahead of the server (its own player, boxes, doors, barrels):
    /// a server state is compared with the body's own state at that tick, as GameWorld runs them (one correction and
    /// one tick per frame).
    /// </summary>
    public class ClientPhysicsCorrectorTests
    {
        private readonly TestPlayer _player = new TestPlayer(new World(Vector2.Zero), new Vector2(10, 10));
        private readonly TickManager _ticks = new TickManager();

        private void Frames(IPhysicsCorrector corrector, int count)
        {
            for (int i = 0; i < count; i++)
            {
                corrector.ApplyCorrection();
                _ticks.Increment();
            }
        }

        private void ServerSays(IPhysicsCorrector corrector, int ticksAgo, float x, float rotation = 0f, Vector2 velocity = default)
        {
            corrector.ReceiveUpdate(new PhysicsCorrectionData
            {
                TickId = (ushort)(_ticks.TickId - ticksAgo),
                Position = new Vector2(x, 10),
                Rotation = rotation,
                LinearVelocity = velocity
            });
        }

        [Fact]
        public void Standard_SpreadsTheDifferenceOverFrames_WithoutCountingCorrectionsInFlightTwice()
        {
            var corrector = new StandardPhysicsCorrector(_player, _ticks);
            Frames(corrector, 10);

            ServerSays(corrector, 4, 10.5f);
            Frames(corrector, 1);
            float afterOneFrame = _player.Body.Position.X;
            Frames(corrector, 2);
            // The same state, reported for the first corrected frame: what was applied since then is not added again.
            ServerSays(corrector, 3, 10.5f);
            Frames(corrector, 30);

            Assert.InRange(afterOneFrame, 10.01f, 10.49f);
            Assert.Equal(10.5f, _player.Body.Position.X, 4);
        }

        [Fact]
        public void Standard_SnapsToAFarServerState_PositionRotationAndVelocity()
        {
            var corrector = new StandardPhysicsCorrector(_player, _ticks);
            Frames(corrector, 5);

            ServerSays(corrector, 2, 14f, 1f, new Vector2(3, 0));
            Frames(corrector, 1);

            Assert.Equal(new Vector2(14, 10), _player.Body.Position);
            Assert.Equal(1f, _player.Body.Rotation, 4);
            Assert.Equal(new Vector2(3, 0), _player.Body.LinearVelocity);
        }

        [Fact]
        public void Standard_IgnoresStatesOlderThanItsHistory()
        {
            var corrector = new StandardPhysicsCorrector(_player, _ticks);
            Frames(corrector, 70);

            ServerSays(corrector, 65, 14f);
            Frames(corrector, 1);

            Assert.Equal(new Vector2(10, 10), _player.Body.Position);
        }

        [Fact]
        public void LocalPlayer_MovesAFifthOfTheWayAtOnce_AndLeavesItsOwnAimAlone()
        {
            var corrector = new LocalPlayerPhysicsCorrector(_player, _ticks);
            Frames(corrector, 5);

            ServerSays(corrector, 2, 11f, 0.5f);
            Frames(corrector, 3);

            Assert.Equal(10.2f, _player.Body.Position.X, 4);
            Assert.Equal(0f, _player.Body.Rotation);
        }
    }
}
