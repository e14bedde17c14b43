/*
 * Holds an internal constant that is visible only within this assembly.
 */
namespace FinalDays.Common.Definitions
{
    internal static class EnumsConstants
    {
        internal const int FirstIndirectSoundId = 64;
    }
}
