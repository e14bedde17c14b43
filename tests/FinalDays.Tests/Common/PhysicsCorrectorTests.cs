using FarseerPhysics.Dynamics;
using FinalDays.Common.Services.PhysicsCorrector;
using Microsoft.Xna.Framework;
using Xunit;

namespace FinalDays.Tests.Common
{
    public class PhysicsCorrectorTests
    {
        private readonly TestPlayer _player = new TestPlayer(new World(Vector2.Zero), new Vector2(10, 10));

        private static PhysicsCorrectionData ServerState(float x, float y, Vector2 velocity = default) =>
            new PhysicsCorrectionData { Position = new Vector2(x, y), LinearVelocity = velocity };

        [Fact]
        public void ServerCorrector_PullsTheBodyPartWayTowardTheServerState_OncePerUpdate()
        {
            var corrector = new ServerPhysicsCorrector(_player);

            corrector.ReceiveUpdate(ServerState(11, 10, new Vector2(2, 0)));
            corrector.ApplyCorrection();
            corrector.ApplyCorrection();

            Assert.Equal(10.4f, _player.Body.Position.X, 4);
            Assert.Equal(0.2f, _player.Body.LinearVelocity.X, 4);
        }

        [Fact]
        public void ServerCorrector_IgnoresTinyAndTooLargeDifferences()
        {
            var corrector = new ServerPhysicsCorrector(_player);

            corrector.ReceiveUpdate(ServerState(10.04f, 10));
            corrector.ApplyCorrection();
            corrector.ReceiveUpdate(ServerState(12.5f, 10));
            corrector.ApplyCorrection();

            Assert.Equal(new Vector2(10, 10), _player.Body.Position);
            Assert.Equal(new Vector2(12.5f, 10), corrector.RemotePosition);
        }

        [Fact]
        public void RemoteCorrector_SnapsToAFarRemotePosition()
        {
            var corrector = new RemotePhysicsCorrector(_player);

            corrector.ReceiveUpdate(ServerState(15, 10));
            corrector.ApplyCorrection();

            Assert.Equal(new Vector2(15, 10), _player.Body.Position);
        }

        [Fact]
        public void RemoteCorrector_GlidesToANearRemotePositionOverSeveralFrames()
        {
            var corrector = new RemotePhysicsCorrector(_player);

            corrector.ReceiveUpdate(ServerState(11, 10));
            corrector.ApplyCorrection();
            float afterOneFrame = _player.Body.Position.X;
            for (int i = 0; i < 20; i++)
            {
                corrector.ApplyCorrection();
            }

            Assert.InRange(afterOneFrame, 10.01f, 10.5f);
            Assert.Equal(11f, _player.Body.Position.X, 3);
        }
    }
}
