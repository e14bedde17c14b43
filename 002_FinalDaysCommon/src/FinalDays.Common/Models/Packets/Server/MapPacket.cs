/*
 * Carries a whole map to the client: both tile layers, the size, fog and ambient light settings,
 * the light sources, and create-object subpackets for those linked objects that are not removed.
 * The IMap constructor takes a snapshot of these values. Write emits them in a fixed order and
 * then lets the compression helper try to compress the finished message. The NetIncomingMessage
 * constructor reads the same fields back in that same order. The packet travels reliable and
 * ordered on the StageEvents channel, which PlayerSpawnsPacket also uses, so the two keep their
 * relative order.
 */
using System.Collections.Generic;
using System.Linq;
using Lidgren.Network;
using FinalDays.Common.Models.MapTiles;
using FinalDays.Common.Models.Packets.Server.CreateObjectSubpackets;
using FinalDays.Common.Extensions;
using System;
using Microsoft.Xna.Framework;
using FinalDays.Common.Models.GameObjects;
using FinalDays.Common.Definitions;

namespace FinalDays.Common.Models.Packets.Server
{
    public class MapPacket : IPacket
    {
        public byte PacketTypeId => (byte)ServerPacketType.Map;

        public NetDeliveryMethod DeliveryMethod => NetDeliveryMethod.ReliableOrdered;
        public int SequenceChannel => (int)ServerOrderedChannel.StageEvents;
        
        // Map Information
        public int MapId { get; }
        public byte[] Map { get; }
        public byte[] UpperLayer { get; }
        public int Width { get; }
        public int Height { get; }
        // object data
        public int StartingObjectId { get; }
        /// <summary>
        /// A starting object id of zero marks the first map sent; any other value makes this false.
        /// </summary>
        public bool IsInitialMap => StartingObjectId == 0;
        public bool HasFogOfWar { get; }
        public float AmbientLightLevel { get; }
        public IList<LightSource> Lights { get; }
        public IList<CreateObjectSubpacket> CreateObjectSubpackets { get; }
        private readonly INetCompression _netCompression;


        public MapPacket(IMap map, int mapId, int startingObjectId, INetCompression netCompression)
        {
            _netCompression = netCompression;

            MapId = mapId;
            // One byte per tile, taken from TileId. Write sends these bytes with no length prefix,
            // so Map.Length must equal Width * Height for the reader to split the stream at the
            // right place.
            Map = map.Tiles.Select(mt => mt.TileId).ToArray();
            // Layer index 1 of each tile is taken as the upper layer; it follows the same
            // one-byte-per-tile, Width * Height rule as Map.
            UpperLayer = map.Tiles.Select(mt => mt.LayerTileIds[1]).ToArray();
            Width = map.Width;
            Height = map.Height;
            StartingObjectId = startingObjectId;
            HasFogOfWar = map.HasFogOfWar;
            AmbientLightLevel = map.AmbientLightLevel;
            // Keeps the map's own list reference rather than a copy.
            Lights = map.Lights;
            CreateObjectSubpackets = map.LinkedObjects
                .Where(o => !o.IsRemoved)
                .Select(CreateObjectSubpacketFactory.Get)
                .ToList();
        }

        public MapPacket(NetIncomingMessage msg)
        {
            MapId = (int)msg.ReadVariableUInt32();

            Width = (int)msg.ReadVariableUInt32();
            Height = (int)msg.ReadVariableUInt32();

            // Multiplied as long so large decoded sizes cannot overflow int. For example, 100 x 50
            // gives 5000 bytes per layer, so the check below needs 5000 * 2 * 8 = 80000 bits left
            // in the message.
            var byteCountLong = (long)Width * Height;
            // Width or Height is negative when the decoded uint exceeds int.MaxValue. Both that
            // case and a size larger than the remaining bits throw before any tile bytes are read.
            if (Width < 0 || Height < 0 || byteCountLong * 2 * 8 > msg.LengthBits - msg.Position)
            {
                throw new NetException("Map dimensions exceed the message size");
            }
            var byteCount = (int)byteCountLong;
            Map = msg.ReadBytes(byteCount);
            UpperLayer = msg.ReadBytes(byteCount);

            StartingObjectId = (int)msg.ReadVariableUInt32();

            HasFogOfWar = msg.ReadBoolean();
            AmbientLightLevel = (float)msg.ReadUnitFloatingPoint(7);

            var lightCount = (int)msg.ReadVariableUInt32();

            // The preallocation is capped by the bits left in the message and floored at zero, so
            // a huge or wrapped count cannot force a large allocation; the loop still runs count
            // times.
            Lights = new List<LightSource>(Math.Max(0, (int)Math.Min(lightCount, msg.LengthBits - msg.Position)));
            for (int i = 0; i < lightCount; i++)
            {
                // Each light is read with the same bit arguments Write uses (position 2, radius 2,
                // color 4 with false, effect 4), so changing either side needs the same change on
                // the other.
                var position = msg.ReadAbsolutePosition(2);
                var radius = msg.ReadUnsignedFixedPoint(2);
                var color = msg.ReadColor(4, false);
                var lightingEffect = (LightingEffect)(int)msg.ReadByte(4);

                // Lights built here get null for the last constructor argument.
                var light = new LightSource(position, radius, color, lightingEffect, null);
                Lights.Add(light);
            }

            var count = (int)msg.ReadVariableUInt32();
            CreateObjectSubpackets = new List<CreateObjectSubpacket>(Math.Max(0, (int)Math.Min(count, msg.LengthBits - msg.Position)));

            for (var i = 0; i < count; i++)
            {
                CreateObjectSubpackets.Add(CreateObjectSubpacketFactory.Get(msg));
            }
        }

        /// <summary>
        /// The field order here must mirror the reading constructor exactly. Only the IMap
        /// constructor sets _netCompression, so Write is meant for packets built from a map, and
        /// compression runs last, over the complete body.
        /// </summary>
        public void Write(NetOutgoingMessage msg)
        {
            // Write the mapId
            msg.WriteVariableUInt32((uint)MapId);

            msg.WriteVariableUInt32((uint)Width);
            msg.WriteVariableUInt32((uint)Height);

            msg.Write(Map);
            msg.Write(UpperLayer);

            // Write the starting object ID
            msg.WriteVariableUInt32((uint)StartingObjectId);

            msg.Write(HasFogOfWar);
            msg.WriteUnitFloatingPoint(AmbientLightLevel, 7);

            msg.WriteVariableUInt32((uint)Lights.Count);
            foreach (var light in Lights)
            {
                msg.WriteAbsolutePosition(light.Position, 2);
                msg.WriteUnsignedFixedPoint(light.Radius, 2);
                msg.Write(light.Color, 4, false);
                // The effect gets four bits, so only LightingEffect values 0 to 15 survive the
                // round trip.
                msg.Write((byte)light.Effect, 4);
            }

            // Write the number of Objects we will send
            // It is a var int (vuint), so it might be only 1 or 2 bytes.
            msg.WriteVariableUInt32((uint)CreateObjectSubpackets.Count);

            // Next write the CreateObjectSubpackets themselves
            foreach (var subpacket in CreateObjectSubpackets)
            {
                subpacket.Write(msg);
            }

            // Try to compress and store the results in msg if it is successful
            _netCompression.TryCompress(msg);
        }

        public int RequiredCapacity
        {
            get
            {
                // Sums fixed estimates: 4 bytes for MapId, one byte per tile in each layer, 4 for
                // the fog flag, the ambient level and the light count, 6 per light, 1 for the
                // object count, plus each subpacket's own estimate. A 100 x 50 map with 3 lights
                // and no objects gives 4 + 10000 + 4 + 18 + 1 = 10027.
                var requiredCapacity =
                    4 // mapId int
                    + Map.Length
                    + UpperLayer.Length;
                // 4 bytes for fog of war, ambient light level and the count of lights
                requiredCapacity += 4;
                // 6 bytes per light
                requiredCapacity += Lights.Count * 6;
                // one byte for the count of createObjectSubpackets
                requiredCapacity += 1;

                foreach (var createObjectSubpacket in CreateObjectSubpackets)
                {
                    requiredCapacity += createObjectSubpacket.RequiredCapacity;
                }

                return requiredCapacity;
            }
        }
    }
}
