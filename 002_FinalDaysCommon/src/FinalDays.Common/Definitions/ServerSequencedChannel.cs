/*
 * Sequence channel numbers 0 to 6 for sequenced server traffic; they overlap the ordered channel
 * numbers because Lidgren counts channels per delivery method.
 */
namespace FinalDays.Common.Definitions
{
    public enum ServerSequencedChannel
    {
        PlayerVitals,
        PlayerStats,
        StageDetails,
        OtherPlayerVitals,
        Pause,
        ShowRankings,
        PlayerScore
    }
}
