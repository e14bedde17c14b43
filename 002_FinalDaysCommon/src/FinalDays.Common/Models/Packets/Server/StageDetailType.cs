/*
 * Stage lifecycle and progress kinds 0 to 4 with aliases; note that Pause is an alias of
 * ReadyToStart (3).
 */
namespace FinalDays.Common.Models.Packets.Server
{
    public enum StageDetailType
    {
        Begin,
        Completed,
        Failed,
        ReadyToStart,
        SetProgress,

        // Client names
        Start = Begin,
        End = Completed,
        Fail = Failed,
        Pause = ReadyToStart,
        Progress = SetProgress
    }
}
