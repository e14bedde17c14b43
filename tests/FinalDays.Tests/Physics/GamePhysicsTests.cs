using FarseerPhysics.Dynamics;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models;
using FinalDays.Common.Models.MapTiles;
using Microsoft.Xna.Framework;
using Xunit;

namespace FinalDays.Tests.Physics
{
    public class GamePhysicsTests
    {
        private const float Step = 1f / 60;

        private readonly World _world = new World(Vector2.Zero);

        private CollidableTile Wall(float x, float y) => new CollidableTile(69, _world, new Vector2(x, y), true);

        private void Run(int steps, System.Action eachStep = null)
        {
            for (int i = 0; i < steps; i++)
            {
                eachStep?.Invoke();
                _world.Step(Step);
            }
        }

        [Fact]
        public void RayCastToClosest_ReturnsTheNearestFixtureThatTheFilterAllows()
        {
            CollidableTile near = Wall(3, 0);
            CollidableTile far = Wall(6, 0);

            RayCastCollision? hit = _world.RayCastToClosest(Vector2.Zero, new Vector2(10, 0), f => true);
            Assert.Same(near.Body, hit.Value.Fixture.Body);
            Assert.Equal(2.5f, hit.Value.Point.X, 2);
            Assert.Equal(0.25f, hit.Value.Fraction, 2);

            hit = _world.RayCastToClosest(Vector2.Zero, new Vector2(10, 0), f => f.Body != near.Body);
            Assert.Same(far.Body, hit.Value.Fixture.Body);

            Assert.Null(_world.RayCastToClosest(Vector2.Zero, new Vector2(0, 10), f => true));
        }

        [Fact]
        public void DoesRayCastCollide_OnlyWhenAnAllowedFixtureIsInTheWay()
        {
            Wall(3, 0);

            Assert.True(_world.DoesRayCastCollide(Vector2.Zero, new Vector2(10, 0), f => true));
            Assert.False(_world.DoesRayCastCollide(Vector2.Zero, new Vector2(2, 0), f => true));
            Assert.False(_world.DoesRayCastCollide(Vector2.Zero, new Vector2(10, 0), f => f.CollisionCategories != CollisionCategory.Walls));
        }

        [Fact]
        public void DistanceBetween_MeasuresTheGapBetweenShapes()
        {
            Fixture a = Wall(0, 0).Body.FixtureList[0];
            Fixture b = Wall(3, 0).Body.FixtureList[0];

            Assert.Equal(2f, a.DistanceBetween(b), 1);
            Assert.Equal(1.5f, a.DistanceBetween(new Vector2(0, 2)), 1);
            Assert.Equal(0f, a.DistanceBetween(new Vector2(0.2f, 0)));
        }

        [Fact]
        public void ThrowTowards_LandsWhereItAims()
        {
            // As ServerPowerUp: thrown with a landing speed of 4, it lands when it slows below that.
            var powerUp = new TestPowerUp(_world, new Vector2(1, 1));
            var target = new Vector2(7, 9);
            powerUp.Body.ThrowTowards(target, 4);

            int steps = 0;
            while (powerUp.Body.LinearVelocity.Length() >= 4 && steps++ < 600)
            {
                _world.Step(Step);
            }

            // On the aimed line, and no further off than one frame of the throw's travel (about 0.2 here).
            Vector2 miss = powerUp.Body.Position - target;
            Vector2 aim = Vector2.Normalize(target - new Vector2(1, 1));
            Assert.True(System.Math.Abs(Vector2.Dot(miss, aim)) < 0.2f, $"landed at {powerUp.Body.Position}");
            Assert.Equal(0f, miss.X * aim.Y - miss.Y * aim.X, 2);
        }

        [Fact]
        public void PlayerWalkingIntoAWall_StopsAgainstIt()
        {
            Wall(0, -3); // spans y -3.5 .. -2.5
            var player = new TestPlayer(_world, Vector2.Zero) { InputState = PlayerInputs.MoveUp };

            Run(120, player.Move);

            // The arms reach 0.9 in front of the body's origin.
            Assert.InRange(player.Body.Position.Y, -1.65f, -1.5f);
            Assert.Equal(0f, player.Body.Position.X, 2);
        }

        [Fact]
        public void PlayerSensor_TouchesAWallWithinReach()
        {
            Fixture wall = Wall(0, -3).Body.FixtureList[0];
            var player = new TestPlayer(_world, new Vector2(0, -1.2f));
            Fixture body = player.Body.FixtureList[0];
            Fixture sensor = player.Body.FixtureList[2];

            Run(1);

            Assert.True(sensor.IsTouching(wall));
            Assert.False(body.IsTouching(wall));
            Assert.Equal(new Vector2(0, -1.2f), player.Body.Position);
        }

        [Fact]
        public void PowerUp_LetsPlayersPassThroughButNotOtherObjects()
        {
            var powerUp = new TestPowerUp(_world, new Vector2(0, -2));
            var player = new TestPlayer(_world, Vector2.Zero) { InputState = PlayerInputs.MoveUp };

            Run(120, player.Move);

            Assert.True(player.Body.Position.Y < -3, $"player stopped at {player.Body.Position}");
            Assert.Equal(new Vector2(0, -2), powerUp.Body.Position);

            var other = new TestPowerUp(_world, new Vector2(0, -1));
            other.Body.LinearVelocity = new Vector2(0, -5);
            Run(60);

            Assert.True(powerUp.Body.Position.Y < -2.1f, "a power-up thrown at another did not push it");
        }

        [Fact]
        public void Door_SlidesToItsLimitUnderItsMotor_AndBackWhenReversed()
        {
            Body wall = Wall(5, 5).Body;
            var door = new TestDoor(_world, wall, new Vector2(5, 5), Vector2.UnitX);

            Run(120);
            Assert.False(door.IsOpening);
            Assert.Equal(1f, door.Joint.JointTranslation, 1);
            Assert.Equal(6f, door.Body.Position.X, 1);

            door.SetMotorDirection(true);
            Run(120);
            Assert.True(door.IsOpening);
            Assert.Equal(0f, door.Joint.JointTranslation, 1);
        }
    }
}
