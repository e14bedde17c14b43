/*
 * Answers the few server packets a dummy client must respond to. Each message is decoded, its
 * packet type is looked up in a table and the matching handler runs. CanRespawn triggers a respawn
 * request, and Map is acknowledged with its map id. Unreadable packets and any other type are
 * ignored.
 */
using FinalDays.Common.Definitions;
using FinalDays.Common.Models.Packets;
using FinalDays.Common.Models.Packets.Client;
using FinalDays.Common.Models.Packets.Server;
using FinalDays.Common.Services.Network;
using Lidgren.Network;
using System;
using System.Collections.Generic;

namespace FinalDays.Server.Services.Bot
{
    internal class DummyServerPacketProcessor
    {
        private readonly Dictionary<ServerPacketType, Action<IPacket>> _packetStrategy;
        private readonly ServerPacketReader _packetReader;
        private readonly DummyClient _dummyClient;

        public DummyServerPacketProcessor(DummyClient dummyClient)
        {
            // Each handler casts the packet to its concrete type. Adding a response means adding
            // an entry here.
            _packetStrategy = new Dictionary<ServerPacketType, Action<IPacket>>
            {
#pragma warning disable CS8714
                { ServerPacketType.CanRespawn, packet => { ProcessCanRespawnPacket((CanRespawnPacket)packet); } },
                { ServerPacketType.Map, packet => { ProcessMapPacket((MapPacket)packet); } }
#pragma warning restore CS8714
            };
            // Built from the dummy's NetClient, so this constructor runs only after DummyClient
            // has created and started its client.
            _packetReader = new ServerPacketReader(dummyClient.NetClient);
            _dummyClient = dummyClient;
        }

        public void Process(NetIncomingMessage msg)
        {
            IPacket? packet = _packetReader.Read(msg);
            if (packet == null)
            {
                return;
            }

            ServerPacketType packetType = (ServerPacketType)packet.PacketTypeId;
            if (!_packetStrategy.TryGetValue(packetType, out Action<IPacket> func))
            {
                return;
            }

            func(packet);
        }

        private void ProcessCanRespawnPacket(CanRespawnPacket packet)
        {
            _dummyClient.SendPacket(new RequestRespawnPacket());
        }

        private void ProcessMapPacket(MapPacket packet)
        {
            _dummyClient.SendPacket(new MapAckPacket(packet.MapId));
        }
    }
}
