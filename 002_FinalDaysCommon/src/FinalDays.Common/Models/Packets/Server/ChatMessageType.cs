namespace FinalDays.Common.Models.Packets.Server
{
    public enum ChatMessageType : byte
    {
        ServerMessage,
        BigServerMessage,
        PlayerMessage,
        ImportantBadMessage,
        ImportantGoodMessage,
        TrivialMessage,
        SecondaryBigMessage,
        EndMessage,
        EndMessageWithBody
    }
}
