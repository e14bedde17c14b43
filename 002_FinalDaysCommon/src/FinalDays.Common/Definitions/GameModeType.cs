/*
 * Game mode ids, with None and Any as negative values below the real modes.
 */
namespace FinalDays.Common.Definitions
{
    public enum GameModeType
    {
        None = -2,
        Any = -1,
        LastStand,
        /// <summary>
        /// Value 1 is skipped, and the following members continue as Exhibit 3, Campaign 4,
        /// Training 5 and Demo 6.
        /// </summary>
        Eradication = 2,
        Exhibit,
        Campaign,
        Training,
        Demo,

        // Client names
        Story = Campaign,
        /// <summary>
        /// Aliases share their target's value, so Story equals Campaign (4) and DungeonCrawl equals
        /// Eradication (2).
        /// </summary>
        DungeonCrawl = Eradication
    }
}
