/*
 * Turns incoming Lidgren messages from the server into packet objects. Read first undoes deflate
 * compression on the message, then reads a 7-bit packet type header and looks up the matching
 * constructor in a table built once per reader. That constructor parses the rest of the message. A
 * decompression error, a message too short for the header or an unknown type is logged as a
 * warning and yields null, so callers must handle a null packet.
 */
using System;
using System.Collections.Generic;
using System.IO;
using FinalDays.Common.Definitions;
using FinalDays.Common.Extensions;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Common;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Services.Logging;
using Lidgren.Network;

namespace FinalDays.Common.Services.Network
{
    public class ServerPacketReader
    {
        /// <summary>
        /// Each entry builds its packet from a message already positioned just past the type
        /// header. A type missing from this table is treated as unrecognised by Read.
        /// </summary>
        private readonly Dictionary<ServerPacketType, Func<NetIncomingMessage, IPacket>> _packetStrategy;
        private readonly INetCompression _netCompression;

        public ServerPacketReader(NetClient client)
        {
            _packetStrategy = new Dictionary<ServerPacketType, Func<NetIncomingMessage, IPacket>>
            {
                { ServerPacketType.Map, msg => new MapPacket(msg) },
                { ServerPacketType.RemoveObjects, msg => new RemoveObjectsPacket(msg) },
                { ServerPacketType.Splats, msg => new SplatsPacket(msg) },
                { ServerPacketType.PlayerVitals, msg => new PlayerVitalsPacket(msg) },
                { ServerPacketType.Sounds, msg => new SoundsPacket(msg) },
                { ServerPacketType.PhysicsUpdates, msg => new PhysicsUpdatesPacket(msg) },
                { ServerPacketType.CreateObjects, msg => new CreateObjectsPacket(msg) },
                { ServerPacketType.PlayerSpawns, msg => new PlayerSpawnsPacket(msg) },
                { ServerPacketType.ChatMessages, msg => new ChatMessagesPacket(msg) },
                { ServerPacketType.PlayerStats, msg => new PlayerStatsPacket(msg) },
                { ServerPacketType.ShowRankings, msg => new ShowRankingsPacket(msg) },
                { ServerPacketType.StageEvent, msg => new StageEventPacket(msg) },
                { ServerPacketType.ObjectStates, msg => new ObjectStatesPacket(msg) },
                { ServerPacketType.OtherPlayerVitals, msg => new OtherPlayerVitalsPacket(msg) },
                { ServerPacketType.PlayerKilled, msg => new PlayerKilledPacket(msg) },
                { ServerPacketType.SpectatorJoin, msg => new SpectatorJoinPacket(msg) },
                { ServerPacketType.ResetWeapons, msg => new ResetWeaponsPacket(msg) },
                { ServerPacketType.GiveAmmo, msg => new GiveAmmoPacket(msg) },
                { ServerPacketType.UpdateTiles, msg => new UpdateTilesPacket(msg) },
                { ServerPacketType.ReliableObjectEvents, msg => new ReliableObjectEventsPacket(msg) },
                { ServerPacketType.SetAmbientLightLevel, msg => new SetAmbientLightLevelPacket(msg) },
                { ServerPacketType.CanRespawn, msg => new CanRespawnPacket(msg) },
                { ServerPacketType.Pause, msg => new PausePacket(msg) },
                { ServerPacketType.UpdateStageDetails, msg => new UpdateStageDetailsPacket(msg) },
                { ServerPacketType.ConfirmDrag, msg => new ConfirmDragPacket(msg) },
                { ServerPacketType.GiveBomb, msg => new GiveBombPacket(msg) },
                { ServerPacketType.ApplyKnockback, msg => new ApplyKnockbackPacket(msg) },
                { ServerPacketType.PlayerScore, msg => new PlayerScorePacket(msg) },
                { ServerPacketType.SpecialBonuses, msg => new SpecialBonusesPacket(msg) },
                { ServerPacketType.GameInfo, msg => new GameInfoPacket(msg) },
                { ServerPacketType.Stats, msg => new StatsPacket(msg) },
                { ServerPacketType.MapChanging, msg => new MapChangingPacket(msg) },
                { ServerPacketType.DisableAllPlayers, msg => new DisableAllPlayersPacket(msg) }
            };

            // Built from the client passed in; Read uses it to decompress every message before
            // parsing.
            _netCompression = new NetDeflateCompression(client);
        }

        public IPacket Read(NetIncomingMessage msg)
        {
            // Captured before TryDecompress runs, so the large-packet log uses the length the
            // message had on arrival.
            var msgBytes = msg.LengthBytes;

            try
            {
                // Only InvalidDataException is caught; other exceptions from decompression
                // propagate out of Read.
                _netCompression.TryDecompress(msg);
            }
            catch (InvalidDataException e)
            {
                Logger.Instance.Warn("Failed to decompress packet! " + e.Message);
                return null;
            }

            // The type header needs seven bits, so a shorter message cannot name a packet type.
            if (msg.RemainingBits() < 7)
            {
                Logger.Instance.Warn($"Invalid packet received (length = {msg.LengthBits} bits)!");
                return null;
            }

            // A 7-bit header allows type values 0 to 127. Values without a table entry fall
            // through to the warning below.
            var packetType = (ServerPacketType)msg.ReadByte(7);

            // Messages of 320 bytes or more are logged at debug level but are still parsed
            // normally.
            if (msgBytes >= 320)
            {
                Logger.Instance.Debug($"Large packet read - {packetType} ({msgBytes} bytes)");
            }

            Func<NetIncomingMessage, IPacket> parseFunction;

            if (_packetStrategy.TryGetValue(packetType, out parseFunction))
            {
                // Exceptions thrown by a packet constructor are not caught here.
                return parseFunction(msg);
            }

            Logger.Instance.Warn($"Unrecognised packet type received! ({packetType})");

            return null;
        }
    }
}
