/*
 * Byte-sized packet type ids; PhysicsUpdates starts at 1, so a zero byte matches no member.
 */
namespace FinalDays.Common.Definitions
{
    public enum CommonPacketType : byte
    {
        PhysicsUpdates = 1
    }
}
