/*
 * Announces stage lifecycle events: a stage beginning, completing, failing, becoming ready to
 * start, or its progress changing. Instances come from the static Create methods, which fill only
 * the fields their event uses, or from an incoming message. The first byte is the event type and
 * decides which fields follow. Begin carries the name, counts and flags, SetProgress carries a
 * 7-bit value and a checkpoint flag, and the other types carry nothing more. Packets are sent
 * reliably and in order on the stage-events channel, so clients apply events in the order the
 * server produced them.
 */
using FinalDays.Common.Extensions;
using Lidgren.Network;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class StageEventPacket : IPacket
    {
        public byte PacketTypeId
        {
            get { return (byte)ServerPacketType.StageEvent; }
        }

        public NetDeliveryMethod DeliveryMethod
        {
            get { return NetDeliveryMethod.ReliableOrdered; }
        }

        public int SequenceChannel
        {
            get { return (int)ServerOrderedChannel.StageEvents; }
        }

        public StageDetailType Type { get; private set; }
        public string StageName { get; private set; }
        public int StageNumber { get; private set; }
        public int StartPlayerCount { get; private set; }
        public int StartBotCount { get; private set; }
        public bool HasEnemyCounts { get; private set; }
        public bool IsInProgress { get; private set; }
        public bool WasReset { get; private set; }
        public int ProgressValue { get; private set; }
        public bool IsCheckpoint { get; private set; }

        /// <summary>
        /// Private, so the only ways to build a packet are the factory methods and the message
        /// constructor.
        /// </summary>
        private StageEventPacket()
        {
        }

        public static StageEventPacket CreateBegin(string stageName, int stageNumber, int startPlayerCount, int startBotCount,
            bool hasEnemyCounts, bool isInProgress, bool wasReset)
        {
            return new StageEventPacket
            {
                Type = StageDetailType.Begin,
                StageName = stageName,
                StageNumber = stageNumber,
                StartPlayerCount = startPlayerCount,
                StartBotCount = startBotCount,
                HasEnemyCounts = hasEnemyCounts,
                IsInProgress = isInProgress,
                WasReset = wasReset
            };
        }

        public static StageEventPacket CreateCompleted()
        {
            return new StageEventPacket
            {
                Type = StageDetailType.Completed
            };
        }

        public static StageEventPacket CreateFailed()
        {
            return new StageEventPacket
            {
                Type = StageDetailType.Failed
            };
        }

        public static StageEventPacket CreateReadyToStart()
        {
            return new StageEventPacket
            {
                Type = StageDetailType.ReadyToStart
            };
        }

        public static StageEventPacket CreateSetProgress(int value, bool isCheckpoint)
        {
            return new StageEventPacket
            {
                Type = StageDetailType.SetProgress,
                ProgressValue = value,
                IsCheckpoint = isCheckpoint
            };
        }

        public StageEventPacket(NetIncomingMessage msg)
        {
            Type = (StageDetailType)msg.ReadByte();
            // Fields not used by the decoded type keep their default values.
            if (Type == StageDetailType.Begin)
            {
                StageName = msg.ReadString();
                StageNumber = (int)msg.ReadVariableUInt32();
                StartPlayerCount = (int)msg.ReadVariableUInt32();
                HasEnemyCounts = msg.ReadBoolean();
                IsInProgress = msg.ReadBoolean();
                WasReset = msg.ReadBoolean();
                // The bot count is last on the wire and is only read if bits remain. A Begin
                // message that ends after the flags still decodes, with StartBotCount left at
                // zero.
                if (msg.RemainingBits() > 0)
                    StartBotCount = (int)msg.ReadVariableUInt32();
            }
            if (Type == StageDetailType.SetProgress)
            {
                // Seven bits hold 0 to 127, so only progress values in that range arrive as sent.
                ProgressValue = msg.ReadByte(7);
                IsCheckpoint = msg.ReadBoolean();
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write((byte)Type);
            if (Type == StageDetailType.Begin)
            {
                // RequiredCapacity reads StageName.Length, so Begin packets need a non-null name.
                msg.Write(StageName);
                msg.WriteVariableUInt32((uint)StageNumber);
                msg.WriteVariableUInt32((uint)StartPlayerCount);
                msg.Write(HasEnemyCounts);
                msg.Write(IsInProgress);
                msg.Write(WasReset);
                // Written last so the reader's remaining-bits check can treat it as optional.
                msg.WriteVariableUInt32((uint)StartBotCount);
            }
            if (Type == StageDetailType.SetProgress)
            {
                msg.Write((byte)ProgressValue, 7);
                msg.Write(IsCheckpoint);
            }
        }

        public int RequiredCapacity
        {
            get
            {
                var size = 1;
                if (Type == StageDetailType.Begin)
                    size += 1 + StageName.Length + 1 + 1 + 1 + 1;
                if (Type == StageDetailType.SetProgress)
                    size += 1;
                return size;
            }
        }
    }
}
