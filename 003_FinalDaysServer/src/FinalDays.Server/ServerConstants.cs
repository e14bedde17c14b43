/*
 * Holds fixed server values: an application GUID plus player and bot maximums.
 */
namespace FinalDays.Server
{
    public static class ServerConstants
    {
        public const string AppGuid = "58667048-7de6-483e-9280-dde4ac247324";
        public const int MaxPlayers = 32;
        public const int MaxBots = 8;
    }
}
