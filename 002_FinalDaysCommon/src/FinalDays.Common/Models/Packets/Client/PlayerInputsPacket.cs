/*
 * Sends the client's input state each tick, unreliably, together with the previous seven input
 * values. Initialise fills it from the player, and Write compresses the history by sending a value
 * only where it differs from the one before. The reading constructor expands the history back. The
 * inputs are followed by the player's position and rotation when the player is enabled, or by the
 * camera position and a followed player id when not. CreateDummy and InitialiseDummy give replay
 * code a packet with its ticks set and an all-default history.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Models.Packets.Client
{
    public class PlayerInputsPacket : IPacket
    {
        public const int InputHistorySize = 8;

        public byte PacketTypeId => (byte)ClientPacketType.Input;
        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.Unreliable;
        public int SequenceChannel => 0;

        public ushort TickId { get; private set; }
        public ushort ServerTickId { get; private set; }
        public PlayerInputs InputState => InputHistory[0];
        public IReadOnlyList<PlayerInputs> InputHistory { get; private set; }
        public bool IsPlayerEnabled { get; private set; }
        public Vector2 Position { get; private set; }
        /// <summary>
        /// Meaningful if <see cref="IsPlayerEnabled"/> is true.
        /// </summary>
        public float Rotation { get; private set; }
        /// <summary>
        /// Not meaningful and not sent if <see cref="IsPlayerEnabled"/> is true.
        /// </summary>
        public int FollowPlayerId { get; private set; }

        /// <summary>
        /// Scratch flags shared by Write and the reading constructor: entry i tells whether history
        /// value i is on the wire, and entry 0 is always true.
        /// </summary>
        private readonly bool[] _inputMask =  new bool[InputHistorySize];

        /// <summary>
        /// Creates a packet to populate with the Initialise() method.
        /// </summary>
        public PlayerInputsPacket()
        {
        }

        public void Initialise(Player player, ushort tickId, ushort serverTickId, Vector2 cameraPosition, IEnumerable<PlayerInputs> inputHistory, Player followPlayer)
        {
            TickId = tickId;
            ServerTickId = serverTickId;
            // Reuses the caller's sequence when it already is a read-only list and copies it
            // otherwise; anything but exactly 8 entries throws.
            InputHistory = inputHistory as IReadOnlyList<PlayerInputs> ?? inputHistory.ToList();
            if (InputHistory.Count != InputHistorySize)
            {
                throw new Exception("Invalid InputHistory length!");
            }
            IsPlayerEnabled = player.IsEnabled;
            if (IsPlayerEnabled)
            {
                Position = player.Body.Position;
                Rotation = player.Body.Rotation;
                FollowPlayerId = 0;
            }
            else
            {
                // Rotation keeps its previous value here, since it is not written for a disabled
                // player; a null follow target becomes id 0.
                Position = cameraPosition;
                FollowPlayerId = followPlayer?.Id ?? 0;
            }
        }

        /// <summary>
        /// Creates a dummy packet used in replays on the client.
        /// </summary>
        public static PlayerInputsPacket CreateDummy() => new PlayerInputsPacket { InputHistory = new PlayerInputs[InputHistorySize] };

        public void InitialiseDummy(ushort tickId, ushort serverTickId)
        {
            TickId = tickId;
            ServerTickId = serverTickId;
        }

        public PlayerInputsPacket(NetIncomingMessage msg)
        {
            TickId = msg.ReadUInt16();
            ServerTickId = msg.ReadUInt16();
            IsPlayerEnabled = msg.ReadBoolean();

            var inputStates = new PlayerInputs[InputHistorySize];
            _inputMask[0] = true;
            for (var i = 1; i < InputHistorySize; i++)
            {
                _inputMask[i] = msg.ReadBoolean();
            }
            for (var i = 0; i < InputHistorySize; i++)
            {
                if (_inputMask[i])
                {
                    inputStates[i] = (PlayerInputs) (int) msg.ReadVariableUInt32();
                }
                else
                {
                    // A false bit means this entry equals the one before; entry 0 is always read,
                    // so i - 1 never goes below 0.
                    inputStates[i] = inputStates[i - 1];
                }
            }

            InputHistory = inputStates;

            FollowPlayerId = 0;
            Position = msg.ReadAbsolutePosition();
            if (IsPlayerEnabled)
            {
                Rotation = msg.ReadAngle(16);
            }
            else
            {
                // The follow id is read only if bits remain, so a message that ends after the
                // position still parses, with FollowPlayerId 0.
                if (msg.RemainingBits() > 0)
                {
                    FollowPlayerId = (int) msg.ReadVariableUInt32();
                }
            }
        }

        public void Write(NetOutgoingMessage msg)
        {
            msg.Write(TickId);
            msg.Write(ServerTickId);
            msg.Write(IsPlayerEnabled);
            _inputMask[0] = true;
            for (var i = 1; i < InputHistorySize; i++)
            {
                // Example: history [A, A, B, B, B, B, B, B] gives bits 0,1,0,0,0,0,0 and writes
                // only A and B; the reader copies A into slot 1 and B into slots 3 to 7.
                _inputMask[i] = InputHistory[i] != InputHistory[i - 1];
                msg.Write(_inputMask[i]);
            }

            for (var i = 0; i < InputHistorySize; i++)
            {
                if (_inputMask[i])
                {
                    msg.WriteVariableUInt32((uint) InputHistory[i]);
                }
            }

            // The position and tail must follow the inputs in this order to match the reader.
            msg.WriteAbsolutePosition(Position);
            if (IsPlayerEnabled)
            {
                msg.WriteAngle(Rotation, 16);
            }
            else
            {
                msg.WriteVariableUInt32((uint) FollowPlayerId);
            }
        }

        public int RequiredCapacity
        {
            get
            {
                var capacity = 17;
                if (IsPlayerEnabled)
                {
                    capacity += 2;
                }
                else
                {
                    capacity += 2;
                }

                return capacity;
            }
        }
    }
}
