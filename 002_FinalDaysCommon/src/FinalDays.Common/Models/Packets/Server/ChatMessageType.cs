/*
 * Byte-backed chat and announcement message kinds, with aliases that give several values a second
 * name.
 */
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
        EndMessageWithBody,

        // Client names
        BigImportant = BigServerMessage,
        SecondaryImportant = SecondaryBigMessage,
        /// <summary>
        /// WinMessage and LossMessage equal EndMessage 7 and EndMessageWithBody 8; Enum.ToString on
        /// a shared value may return either name, so text output cannot be relied on to show the
        /// alias.
        /// </summary>
        WinMessage = EndMessage,
        LossMessage = EndMessageWithBody,
        PlayerChat = PlayerMessage,
        Log = TrivialMessage
    }
}
