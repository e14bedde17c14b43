/*
 * Whether a stat update is an absolute or a relative value; both names restrict updates to
 * increments.
 */
namespace FinalDays.Common.Models.Stats
{
    public enum StatValueType
    {
        AbsoluteIncrementOnly,
        RelativeIncrementOnly
    }
}
