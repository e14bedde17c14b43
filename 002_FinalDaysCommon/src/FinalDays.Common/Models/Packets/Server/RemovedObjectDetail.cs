/*
 * Pairs an object's id with whether it was killed, as read-only values either copied from a
 * GameObject or given directly.
 */
using FinalDays.Common.Models.GameObjects;

namespace FinalDays.Common.Models.Packets.Server
{
    public struct RemovedObjectDetail
    {
        public readonly int ObjectId;
        public readonly bool WasKilled;

        public RemovedObjectDetail(GameObject gameObject)
        {
            ObjectId = gameObject.Id;
            WasKilled = gameObject.WasKilled;
        }

        public RemovedObjectDetail(int objectId, bool wasKilled)
        {
            ObjectId = objectId;
            WasKilled = wasKilled;
        }
    }
}
