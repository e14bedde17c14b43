/*
 * Sends the chosen mission's game mode, difficulty, id and long name, reliably and in order on the
 * StageEvents channel.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Missions;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class GameInfoPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.GameInfo;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.StageEvents;
        public GameModeType GameMode { get; }
        public DifficultyType Difficulty { get; }
        public string Id { get; }
        public string LongName { get; }

        public GameInfoPacket(MissionDetail missionDetail, DifficultyType difficulty)
        {
            GameMode = missionDetail.ModeType;
            Difficulty = difficulty;
            Id = missionDetail.Id;
            LongName = missionDetail.LongName;
        }

        public GameInfoPacket(NetIncomingMessage msg)
        {
            // Mode and difficulty share one byte: 5 bits for mode (0 to 31) and 3 for difficulty
            // (0 to 7), read in the order Write puts them.
            GameMode = (GameModeType) msg.ReadByte(5);
            Difficulty = (DifficultyType) msg.ReadByte(3);
            Id = msg.ReadString();
            LongName = msg.ReadString();
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write((byte) GameMode, 5);
            msg.Write((byte) Difficulty, 3);
            msg.Write(Id);
            msg.Write(LongName);
        }

        /// <summary>
        /// One byte for the packed fields plus a length byte and one byte per character for each
        /// string, e.g. id "m1" and name "Docks" give 1 + 3 + 6 = 10.
        /// </summary>
        public int RequiredCapacity => 1 + (1 + Id.Length) + (1 + LongName.Length);
    }
}
