/*
 * Builds and parses the first message a client sends when connecting, outside the regular packet
 * path. The client-side constructor fills every field and marks itself valid; CreateMessage then
 * writes the protocol version, name, perk, a flag byte and the group id in that order. The parsing
 * constructor reads the same order and returns at the first short read, wrong version or unknown
 * perk.
 */
using System;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Perks;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Client
{
    /// <summary>
    /// Special packet exchanged by client and server.  We don't include this in regular packet processing.
    /// 
    /// This intro message handles an entirely different level of connection.
    /// </summary>
    public class HailMessage
    {
        private readonly byte _protocolVersion;
        private readonly string _desiredPlayerName;
        private readonly PerkType _perkType;

        private readonly bool _isDemo;
        private readonly bool _isSteamUser;
        private readonly long _networkGroupId;

        /// <summary>
        /// Set only by the last step of the parsing constructor; fields read before a failure keep
        /// what was read, and later ones stay default.
        /// </summary>
        public bool IsValid { get; private set; }

        public byte ProtocolVersion => _protocolVersion;
        public string DesiredPlayerName => _desiredPlayerName;
        public PerkType PerkType => _perkType;
        public bool IsDemo => _isDemo;
        public bool IsSteamUser => _isSteamUser;

        public long NetworkGroupId => _networkGroupId;

        public HailMessage(string playerName, PerkType perkType, bool isDemo, long networkGroupId)
        {
            // The parsing constructor rejects any hail carrying a value other than 62.
            _protocolVersion = 62;
            _desiredPlayerName = playerName.TrimAndTruncate(20);
            _perkType = perkType;
            _isDemo = isDemo;
            _networkGroupId = networkGroupId;
            _isSteamUser = true;

            IsValid = true;
        }

        public HailMessage(NetIncomingMessage msg)
        {
            if (!msg.ReadByte(out _protocolVersion))
            {
                return;
            }

            if (_protocolVersion != 62)
            {
                return;
            }

            if (!msg.ReadString(out _desiredPlayerName))
            {
                return;
            }

            // Trimmed and capped at 20 on receipt too, so a sender that skips the limit still
            // yields at most 20 characters.
            _desiredPlayerName = _desiredPlayerName.TrimAndTruncate(20);

            if (!msg.ReadByte(out var perkType))
            {
                return;
            }
            // Perk bytes that match no PerkType member are rejected rather than cast.
            if (!Enum.IsDefined(typeof(PerkType), (int)perkType))
            {
                return;
            }
            _perkType = (PerkType) perkType;

            if (!msg.ReadByte(out var flagByte))
            {
                return;
            }

            // Both flags share one byte: IsDemo is bit 0 and IsSteamUser bit 1, so a value of 3
            // sets both.
            _isDemo = (flagByte & (byte) FlagBits.IsDemo) != 0;
            _isSteamUser = (flagByte & (byte) FlagBits.IsSteamUser) != 0;

            if (!msg.ReadInt64(out _networkGroupId))
            {
                return;
            }

            IsValid = true;
        }

        [Flags]
        enum FlagBits
        {
            IsDemo = 1 << 0,
            IsSteamUser = 1 << 1
        }

        /// <summary>
        /// Creates a standard message from the client which will hail the server, sent
        /// when a player first requests a game.
        /// </summary>
        public NetOutgoingMessage CreateMessage(NetClient client)
        {
            // Initial size: version, length byte plus one per name character, perk, flags and 8
            // for the group id; for "Ann" that gives 1 + 4 + 1 + 1 + 8 = 15.
            var sizeBytes = 1 + (1 + DesiredPlayerName.Length) + 1 + 1 + 8;
            var message = client.CreateMessage(sizeBytes);
            message.Write(ProtocolVersion);
            message.Write(DesiredPlayerName);
            message.Write((byte)_perkType);

            var flagByte = (byte) 0;
            if (_isDemo)
            {
                flagByte |= (byte) FlagBits.IsDemo;
            }
            if (_isSteamUser)
            {
                flagByte |= (byte) FlagBits.IsSteamUser;
            }
            message.Write(flagByte);
            message.Write(NetworkGroupId);
            return message;
        }
    }
}
