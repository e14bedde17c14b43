using System.Collections.Generic;
using FarseerPhysics.Dynamics;
using FinalDays.Server.Models.GameObjects;

namespace FinalDays.Server.Services.GameObjects
{
    /// <summary>
    /// Orders fixtures nearest first from a bot.
    /// </summary>
    internal class FixtureDistanceComparer : IComparer<Fixture>
    {
        private readonly BotPlayer _bot;

        public FixtureDistanceComparer(BotPlayer bot)
        {
            _bot = bot;
        }

        public int Compare(Fixture x, Fixture y)
        {
            return _bot.SquaredDistanceTo(x.Body.Position).CompareTo(_bot.SquaredDistanceTo(y.Body.Position));
        }
    }
}
