/*
 * Builds and parses the message a server sends to a connecting client. It carries the tick id,
 * player id, name and colour index, then a flags byte whose lowest bit marks a Steam server. The
 * reading constructor follows the exact order that CreateMessage writes.
 */
using FinalDays.Common.Models.GameObjects;
using Lidgren.Network;

namespace FinalDays.Common.Models.Packets.Server
{
    public class ConnectMessage
    {
        public ushort ServerTickId { get; }
        public int PlayerId { get; }
        public string PlayerName { get; }
        public int PlayerColorIndex { get; }
        public bool IsSteamServer { get; set; }

        public ConnectMessage(ushort serverTickId, Player player)
        {
            ServerTickId = serverTickId;
            PlayerId = player.Id;
            PlayerName = player.Name;
            PlayerColorIndex = player.ColorIndex;
        }

        public ConnectMessage(NetIncomingMessage msg)
        {
            ServerTickId = msg.ReadUInt16();
            PlayerId = (int)msg.ReadVariableUInt32();
            PlayerName = msg.ReadString();
            PlayerColorIndex = msg.ReadByte();

            // The flags byte is read with a success check, so a message that ends before it still
            // parses and IsSteamServer stays false.
            if (msg.ReadByte(out byte miscBits))
                IsSteamServer = (miscBits & 1) != 0x0;
        }

        public NetOutgoingMessage CreateMessage(NetServer server)
        {
            // Initial capacity: 5 bytes for the tick id and the variable-length id, 1 length byte
            // plus the name length, then 1 more.
            int size = 5 + (1 + PlayerName.Length) + 1;
            NetOutgoingMessage msg = server.CreateMessage(size);
            msg.Write(ServerTickId);
            msg.WriteVariableUInt32((uint)PlayerId);
            msg.Write(PlayerName);
            msg.Write((byte)PlayerColorIndex);

            byte miscBits = (byte)(IsSteamServer ? 1 : 0);
            msg.Write(miscBits);

            return msg;
        }
    }
}
