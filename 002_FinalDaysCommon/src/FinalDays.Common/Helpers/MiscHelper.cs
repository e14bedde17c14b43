using FinalDays.Common.Models.Packets.Server;

namespace FinalDays.Common.Helpers
{
    public static class MiscHelper
    {
        /// <summary>
        /// Reload states run 1 to 4 (one per reload animation step); the ReloadPacket carries them in 2 bits,
        /// so state 4 arrives as 0.
        /// </summary>
        public static ObjectState GetObjectStateFromReloadState(int reloadState)
        {
            return (ObjectState)((int)ObjectState.PlayerReloaded1 + (reloadState + 3) % 4);
        }
    }
}
