/*
 * Gore display settings, from None 0 to BloodAndGore 3.
 */
namespace FinalDays.Common.Services.ProgressRepository
{
    public enum GoreLevelType
    {
        None,
        GreenBlood,
        BloodOnly,
        BloodAndGore
    }
}
