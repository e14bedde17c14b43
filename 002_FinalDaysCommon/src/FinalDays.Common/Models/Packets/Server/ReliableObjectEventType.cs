/*
 * Reliable object event kinds with only two distinct values, 0 and 1, which every alias shares.
 */
namespace FinalDays.Common.Models.Packets.Server
{
    public enum ReliableObjectEventType
    {
        PlayerBeginDrag,
        PlayerEndDrag,

        /// <summary>
        /// EnemyEnraged and BarrelIgnited reuse 0, so the value alone does not say whether a drag
        /// began, an enemy enraged or a barrel ignited.
        /// </summary>
        EnemyEnraged = PlayerBeginDrag,
        BarrelIgnited = PlayerBeginDrag,

        // Client names
        PlayerStartDrag = PlayerBeginDrag,
        PlayerStopDrag = PlayerEndDrag,
        StartedDraggingObject = PlayerBeginDrag,
        StoppedDraggingObject = PlayerEndDrag,
        Enrage = EnemyEnraged,
        ClientExplode = BarrelIgnited
    }
}
