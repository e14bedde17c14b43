using Microsoft.Xna.Framework;

namespace FinalDays.Client
{
    public static class ClientConstants
    {
        /// <summary>
        /// Seconds per update (the game updates at a fixed 60 Hz).
        /// </summary>
        public const float DeltaTime = 1 / 60f;

        public static readonly Color ShadowColor = Color.Black * 0.5f;
    }
}
