using System;

namespace FinalDays.Common.Helpers
{
    /// <summary>
    /// The random number source used by all game code (see DotNetExtensions for the game's own Next* helpers).
    /// </summary>
    public static class MyRandom
    {
        /// <summary>
        /// A shared generator that may be used from any thread at once.
        /// </summary>
        public static Random Instance
        {
            get { return Random.Shared; }
        }
    }
}
