/*
 * Game difficulty levels, numbered 0 to 3 from Recruit up to Suicidal.
 */
namespace FinalDays.Common.Definitions
{
    public enum DifficultyType
    {
        Recruit,
        Veteran,
        Elite,
        Suicidal
    }
}
