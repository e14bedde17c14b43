using System;

using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server {
    /// <summary>
    /// Packet sent by the server with information about the stage (how many enemies there are left to kill, etc.).
    /// </summary>
    public class StageDetailsPacket : IPacket {
        /// <summary>
        /// Packet type ID.
        /// </summary>
        public byte PacketTypeId => 14;

        /// <summary>
        /// The delivery method.
        /// </summary>
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableSequenced;

        /// <summary>
        /// The sequence channel.
        /// </summary>
        public int SequenceChannel => 4;

        /// <summary>
        /// The type of stage detail that is being sent.
        /// </summary>
        public StageDetailType Type { get; private set; }

        /// <summary>
        /// If <see cref="Type"/> is <see cref="StageDetailType.Begin"/>, the name of the new stage that was 
        /// started.
        /// </summary>
        public string StageName { get; private set; }

        /// <summary>
        /// If <see cref="Type"/> is <see cref="StageDetailType.Begin"/> and the stage supports enemy counts, if true,
        /// the enemy quota is being counted down and the client should display that; if false, the server just wants
        /// the clients to wait for the server.
        /// </summary>
        public bool HasEnemyCounts { get; private set; }

        /// <summary>
        /// If <see cref="Type"/> is <see cref="StageDetailType.Begin"/>, if true, the stage is in progress and can
        /// start immediately; otherwise, waiting for other players still needs to happen.
        /// </summary>
        public bool IsInProgress { get; private set; }

        /// <summary>
        /// If <see cref="Type"/> is <see cref="StageDetailType.Begin"/> or <see cref="StageDetailType.Update"/>, 
        /// how many enemies are left to kill.
        /// </summary>
        public int EnemiesRemaining { get; private set; }

        /// <summary>
        /// Private so that packets come only from the factory methods, which set just the fields
        /// that apply to each Type.
        /// </summary>
        private StageDetailsPacket() { }

        /// <summary>
        /// Creates a beginning stage info packet.
        /// </summary>
        public static StageDetailsPacket CreateBegin(string stageName, bool hasEnemyCounts, int enemiesRemaining, 
            bool isInProgress) => new StageDetailsPacket {
            Type = StageDetailType.Begin,
            StageName = stageName,
            HasEnemyCounts = hasEnemyCounts,
            IsInProgress = isInProgress,
            EnemiesRemaining = enemiesRemaining
        };

        /// <summary>
        /// Creates an update stage info packet.
        /// </summary>
        public static StageDetailsPacket CreateUpdate(int enemiesRemaining) => new StageDetailsPacket {
            Type = StageDetailType.Update,
            EnemiesRemaining = enemiesRemaining
        };

        /// <summary>
        /// Creates a completed stage info packet.
        /// </summary>
        public static StageDetailsPacket CreateCompleted() => new StageDetailsPacket { 
            Type = StageDetailType.Completed 
        };

        /// <summary>
        /// Creates a failed stage info packet.
        /// </summary>
        public static StageDetailsPacket CreateFailed() => new StageDetailsPacket {
            Type = StageDetailType.Failed
        };

        /// <summary>
        /// Creates a stage ready to start packet.
        /// </summary>
        public static StageDetailsPacket CreateReadyToStart() => new StageDetailsPacket {
            Type = StageDetailType.ReadyToStart
        };

        /// <summary>
        /// Reads the packet from the message.
        /// </summary>
        public StageDetailsPacket(NetIncomingMessage msg) {
            // The read order must match Write exactly: type byte, stage name, enemy count, then
            // the two booleans. Reordering either side breaks decoding.
            Type = (StageDetailType)msg.ReadByte();

            if (Type == StageDetailType.Begin) {
                StageName = msg.ReadString();
            }

            if ((Type == StageDetailType.Begin) || (Type == StageDetailType.Update)) {
                // The count goes over the wire as a variable-length unsigned value and is cast
                // back to int here.
                EnemiesRemaining = (int)msg.ReadVariableUInt32();
            }

            if (Type == StageDetailType.Begin) {
                HasEnemyCounts = msg.ReadBoolean();
                IsInProgress = msg.ReadBoolean();
            }
        }

        /// <summary>
        /// Writes the packet to a message.
        /// </summary>
        public void Write(NetOutgoingMessage msg) {
            // Keep this field order in step with the reading constructor.
            msg.Write((byte)Type);

            if (Type == StageDetailType.Begin) {
                msg.Write(StageName);
            }

            if ((Type == StageDetailType.Begin) || (Type == StageDetailType.Update)) {
                msg.WriteVariableUInt32((uint)EnemiesRemaining);
            }

            if (Type == StageDetailType.Begin) {
                msg.Write(HasEnemyCounts);
                msg.Write(IsInProgress);
            }
        }

        /// <summary>
        /// Maximum envelope size for the packet in bytes.
        /// </summary>
        public int RequiredCapacity {
            get {
                var capacity = 1;

                if (Type == StageDetailType.Begin) {
                    // One byte for the string length prefix plus one per character of the name. A
                    // Begin packet with a null StageName throws here.
                    capacity += 1 + StageName.Length;
                }

                if ((Type == StageDetailType.Begin) || (Type == StageDetailType.Update)) {
                    // Two bytes hold the 7-bit variable-length count, enough for counts below
                    // 16384.
                    capacity += 2;
                }

                if (Type == StageDetailType.Begin) {
                    // Lidgren writes booleans as single bits, so one byte covers both flags.
                    // Example: Begin with stage name "Park" gives 1 + 5 + 2 + 1 = 9.
                    ++capacity;
                }

                return capacity;
            }
        }
    }
}
