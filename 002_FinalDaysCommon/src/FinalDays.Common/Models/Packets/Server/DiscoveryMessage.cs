/*
 * Describes a server for discovery. The server side builds it from the running game and writes it
 * with CreateMessage, and the client side parses a response with the reading constructor. The
 * reader checks a fixed token phrase and a minimum protocol version, then reads fields in write
 * order and stops at the first one that is missing. IsValid turns true once the fields up to the
 * flags byte are read, so senders that stop there are still accepted, with the later fields left
 * null or default.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Helpers;
using FinalDays.Common.Models.Missions;
using Lidgren.Network;
using System;

namespace FinalDays.Common.Models.Packets.Server
{
    public class DiscoveryMessage
    {
        /// <summary>
        /// Responses whose protocol byte is below 37 are rejected, while this side always writes
        /// 62.
        /// </summary>
        private const byte MinProtocolVersion = 37;
        private const byte NetProtocolVersion = 62;
        /// <summary>
        /// Leading string that a response must match exactly before anything else is read from it.
        /// </summary>
        private const string DiscoveryTokenPhrase = "FinalDays";

        private readonly byte _protocolVersion;
        private readonly string _name;
        private readonly byte _connectedPlayers;
        private readonly byte _maxPlayers;
        /// <summary>
        /// Sent as a string between max players and the flags byte. The building constructor always
        /// sets it to N/A, and no property exposes it.
        /// </summary>
        private readonly string _oldFullMissionName;
        private readonly string _missionName;
        private readonly DifficultyType? _difficulty;
        private readonly string _stageName;
        private readonly string _missionId;
        private readonly GameModeType? _mode;
        private readonly byte? _level;
        private readonly byte _bots;
        private readonly bool _isDemo;

        /// <summary>
        /// True once the reading constructor gets through the flags byte; the building constructor
        /// always sets it.
        /// </summary>
        public bool IsValid { get; }
        public byte ProtocolVersion => _protocolVersion;
        public string Name => _name;
        public int ConnectedPlayers => _connectedPlayers;
        public int MaxPlayers => _maxPlayers;
        public string MissionName => _missionName;
        public DifficultyType? Difficulty => _difficulty;
        public string StageName => _stageName;
        public string MissionId => _missionId;
        public GameModeType? Mode => _mode;
        public int? Level => _level;
        public int Bots => _bots;
        public bool IsDemo => _isDemo;
        /// <summary>
        /// Set only when at least 32 bits follow the flags byte, so it stays null otherwise and is
        /// always null on the building side.
        /// </summary>
        public Version Version { get; }

        public DiscoveryMessage(string name, int connectedPlayers, int maxPlayers, MissionDetail currentMission,
            DifficultyType difficulty, string stageName, int level, int bots, bool isDemo)
        {
            // The name passes through TrimAndTruncate(20) here and again after reading, so both
            // sides apply the same limit.
            _name = name.TrimAndTruncate(20);
            // The counts are cast to byte, so values above 255 wrap; for example, 300 becomes 44.
            _connectedPlayers = (byte)connectedPlayers;
            _maxPlayers = (byte)maxPlayers;
            _oldFullMissionName = "N/A";
            _missionName = currentMission.LongName;
            _difficulty = difficulty;
            _stageName = stageName;
            _isDemo = isDemo;
            _missionId = currentMission.Id;
            _mode = currentMission.ModeType;
            _level = (byte)level;
            _bots = (byte)bots;
            IsValid = true;
        }

        public DiscoveryMessage(NetIncomingMessage msg)
        {
            // Each read uses the out overload that reports success, so a short or unrelated packet
            // returns early with IsValid left false.
            if (!msg.ReadString(out string tokenPhrase)
                || tokenPhrase != DiscoveryTokenPhrase)
                return;
                
            if (!msg.ReadByte(out _protocolVersion)
                || _protocolVersion < MinProtocolVersion)
                return;

            if (!msg.ReadString(out _name))
                return;

            _name = _name.TrimAndTruncate(20);

            // A max player count of 0 makes the response invalid.
            if (!msg.ReadByte(out _connectedPlayers)
                || !msg.ReadByte(out _maxPlayers)
                || _maxPlayers < 1)
                return;

            if (!msg.ReadString(out _oldFullMissionName))
                return;

            if (!msg.ReadByte(out byte miscBits))
                return;

            // Bit 0 is the demo flag, and bits 1 and 2 hold difficulty, which is decoded only
            // after the version and names are read.
            _isDemo = (miscBits & 1) > 0;

            // From here on the response counts as usable even if every later field is missing.
            IsValid = true;

            // With fewer than 32 bits left there is no version block, so Version and all later
            // fields stay null or default.
            if (msg.RemainingBits() < 32)
                return;

            Version = new Version(msg.ReadByte(), msg.ReadByte(), msg.ReadByte(), msg.ReadByte());

            if (!msg.ReadString(out _missionName))
                return;

            if (!msg.ReadString(out _stageName))
                return;

            // For example, miscBits 5 (binary 101) gives demo true and difficulty (5 & 6) >> 1 =
            // 2.
            _difficulty = (DifficultyType)((miscBits & 6) >> 1);

            if (!msg.ReadString(out _missionId))
                return;

            if (!msg.ReadByte(out byte mode))
                return;

            _mode = (GameModeType)mode;

            if (!msg.ReadByte(out byte level))
                return;

            _level = level;

            // The bots byte is read last, and if it is missing Bots stays 0.
            msg.ReadByte(out _bots);
        }

        public NetOutgoingMessage CreateMessage(NetServer server)
        {
            // Capacity estimate with one length byte plus one byte per character for each string.
            // _missionName, _stageName and _missionId must be non-null here, or .Length throws.
            int size = 1 + DiscoveryTokenPhrase.Length
                + 1 // protocolversion
                + 1 + _name.Length
                + 1 + 1 // connected players, max players
                + 1 + _oldFullMissionName.Length
                + 1 // misc bits
                + 4 // App version (Major, Minor, Build, Revision)
                + 1 + _missionName.Length
                + 1 + _stageName.Length
                + 1 + _missionId.Length
                + 1 // mode
                + 1 // level
                + 1; // bots

            NetOutgoingMessage msg = server.CreateMessage(size);
            msg.Write(DiscoveryTokenPhrase);
            msg.Write(NetProtocolVersion);
            msg.Write(_name);
            msg.Write(_connectedPlayers);
            msg.Write(_maxPlayers);
            msg.Write(_oldFullMissionName);

            // Bits: demo, difficulty, <leftovers>
            int difficulty = (int?)_difficulty ?? (int)DifficultyType.Recruit;
            // Only two bits hold difficulty, so out-of-range values fall back to Recruit. For
            // example, 5 << 1 = 10 would otherwise set bit 3.
            if (difficulty < 0 || difficulty > 3)
                difficulty = (int)DifficultyType.Recruit;

            // For example, a demo server at difficulty 2 writes 1 + (2 << 1) = 5.
            byte miscBits = (byte)((_isDemo ? 1 : 0) + (difficulty << 1));
            msg.Write(miscBits);

            // Each version part is cast to a byte, so parts above 255 wrap. A part of -1, which
            // System.Version reports for an unset build or revision, is sent as 255.
            Version version = BuildHelper.GetVersion();
            msg.Write((byte)version.Major);
            msg.Write((byte)version.Minor);
            msg.Write((byte)version.Build);
            msg.Write((byte)version.Revision);

            msg.Write(_missionName);
            msg.Write(_stageName);
            msg.Write(_missionId);
            // A null mode or level is written as 0, so the reader receives 0 for it.
            msg.Write((byte)(_mode ?? 0));
            msg.Write(_level ?? 0);
            msg.Write(_bots);

            return msg;
        }
    }
}
