using FarseerPhysics.Dynamics;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Models.Perks;
using Microsoft.Xna.Framework;

namespace FinalDays.Tests
{
    /// <summary>
    /// The smallest concrete forms of the game's abstract objects, so the tests reach their own body setup and rules.
    /// </summary>
    internal sealed class TestPlayer : Player
    {
        public TestPlayer(World world, Vector2 position, int id = 1)
            : base(world, position, 0, PerkType.Normal)
        {
            Id = id;
        }

        public override bool IsDragging => false;
    }

    internal sealed class TestPowerUp : PowerUp
    {
        public TestPowerUp(World world, Vector2 position)
            : base(world, position, FinalDays.Common.Models.GameObjects.PowerUps.PowerUpType.Health)
        {
        }
    }

    internal sealed class TestDoor : Door
    {
        public TestDoor(World world, Body wall, Vector2 position, Vector2 axis)
            : base(world, wall, position, axis)
        {
        }

        public override void Interact(GameObject interacter)
        {
        }
    }
}
