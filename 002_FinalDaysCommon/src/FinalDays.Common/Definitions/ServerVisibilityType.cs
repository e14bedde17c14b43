/*
 * Server visibility levels: Public 0, Lan 1 and Private 2.
 */
namespace FinalDays.Common.Definitions
{
    public enum ServerVisibilityType
    {
        Public,
        Lan,
        Private
    }
}
