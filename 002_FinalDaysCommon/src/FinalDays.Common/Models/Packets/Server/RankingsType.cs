/*
 * Byte-backed rankings kinds; the aliases map Top to None 0, Round to Normal 1 and
 * EndOfGameRankings to Final 2.
 */
namespace FinalDays.Common.Models.Packets.Server
{
    public enum RankingsType : byte
    {
        None,
        Normal,
        Final,
        GlobalLeaderboards,

        // Client names
        Round = Normal,
        Top = None,
        EndOfGameRankings = Final
    }
}
