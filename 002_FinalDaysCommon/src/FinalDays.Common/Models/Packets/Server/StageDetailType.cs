namespace FinalDays.Common.Models.Packets.Server
{
    public enum StageDetailType
    {
        Begin,
        Completed,
        Failed,
        ReadyToStart,
        SetProgress
    }
}
