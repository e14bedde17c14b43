namespace FinalDays.Common.Models.Packets.Server
{
    public enum ReliableObjectEventType
    {
        PlayerBeginDrag,
        PlayerEndDrag,

        EnemyEnraged = PlayerBeginDrag,
        BarrelIgnited = PlayerBeginDrag
    }
}
