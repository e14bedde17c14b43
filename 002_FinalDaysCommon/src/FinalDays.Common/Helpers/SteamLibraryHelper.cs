namespace FinalDays.Common.Helpers
{
    /// <summary>
    /// Loads and frees the Steam API library around the use of the Steam API.
    /// The Steam API here is a managed stand-in (stubs/Steamworks.NET) with no native library behind it, so there
    /// is nothing to load or free: loading always succeeds.
    /// </summary>
    public static class SteamLibraryHelper
    {
        public static bool LoadLibraries()
        {
            return true;
        }

        public static void FreeLibraries()
        {
        }
    }
}
