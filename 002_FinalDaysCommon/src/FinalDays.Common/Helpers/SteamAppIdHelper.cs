using Steamworks;

namespace FinalDays.Common.Helpers
{
    /// <summary>
    /// The Steam app ids the game identifies itself with.
    /// </summary>
    public static class SteamAppIdHelper
    {
        // The game's own app id is not in its sources; this is Valve's public development app id (480), which is
        // what a build outside Steam's release pipeline uses. Change it here for a release.
        private const uint GameAppId = 480;

        /// <summary>
        /// The app id of this build.
        /// </summary>
        public static AppId_t AppId { get; } = new AppId_t(GameAppId);

        /// <summary>
        /// The app id of the full game, whose store page non-full builds open.
        /// </summary>
        public static AppId_t FullGameAppId { get; } = new AppId_t(GameAppId);
    }
}
