/*
 * Byte-backed splat visuals; BloodAlt is an alias equal to Wood (1).
 */
namespace FinalDays.Common.Models.Packets.Server.SplatSubpackets
{
    public enum SplatType : byte
    {
        Blood,
        Wood,
        Score,
        Explosion,
        Fire,
        Flash,
        BloodAlt = Wood
    }
}
