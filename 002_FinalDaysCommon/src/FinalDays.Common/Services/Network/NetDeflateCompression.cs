using System.IO;
using System.IO.Compression;
using FinalDays.Common.Models.Packets;
using Lidgren.Network;

namespace FinalDays.Common.Services.Network
{
    /// <summary>
    /// Deflates everything after a message's first bit, and sets that bit when the result is smaller.
    /// </summary>
    public class NetDeflateCompression : INetCompression
    {
        private readonly NetPeer _peer;

        public NetDeflateCompression(NetPeer peer)
        {
            _peer = peer;
        }

        public bool TryCompress(NetOutgoingMessage msg)
        {
            int payloadBits = msg.LengthBits - 1;
            byte[] payload = ReadPayload(msg, payloadBits);

            byte[] compressed;
            using (var outputStream = new MemoryStream())
            {
                using (var deflate = new DeflateStream(outputStream, CompressionLevel.Optimal))
                {
                    deflate.Write(payload, 0, payload.Length);
                }
                compressed = outputStream.ToArray();
            }

            var scratch = _peer.CreateMessage();
            scratch.Write(true);
            scratch.WriteVariableUInt32((uint)payloadBits);
            scratch.Write(compressed);
            if (scratch.LengthBits >= msg.LengthBits)
            {
                return false;
            }

            msg.LengthBits = 0;
            msg.Write(scratch.Data, 0, scratch.LengthBytes);
            msg.LengthBits = scratch.LengthBits;
            return true;
        }

        public bool TryDecompress(NetIncomingMessage msg)
        {
            if (!msg.ReadBoolean())
            {
                return false;
            }

            int payloadBits = (int)msg.ReadVariableUInt32();
            byte[] compressed = msg.ReadBytes((msg.LengthBits - (int)msg.Position) / 8);

            var payload = new MemoryStream();
            using (var deflate = new DeflateStream(new MemoryStream(compressed), CompressionMode.Decompress))
            {
                long remaining = ((long)payloadBits + 7) / 8;
                var buffer = new byte[4096];
                int read;
                while (remaining > 0 && (read = deflate.Read(buffer, 0, (int)System.Math.Min(buffer.Length, remaining))) > 0)
                {
                    payload.Write(buffer, 0, read);
                    remaining -= read;
                }
            }
            if (payload.Length * 8 < payloadBits)
            {
                throw new InvalidDataException("Compressed packet is shorter than its header says");
            }

            var scratch = _peer.CreateMessage();
            scratch.Write(true);
            WritePayload(scratch, payload.GetBuffer(), payloadBits);

            msg.Data = scratch.Data;
            msg.LengthBits = scratch.LengthBits;
            msg.Position = 1;
            return true;
        }

        private static byte[] ReadPayload(NetBuffer msg, int payloadBits)
        {
            msg.Position = 1;
            var payload = new byte[(payloadBits + 7) / 8];
            for (int i = 0; i < payload.Length; i++)
            {
                payload[i] = msg.ReadByte(System.Math.Min(8, payloadBits - i * 8));
            }
            return payload;
        }

        private static void WritePayload(NetBuffer msg, byte[] payload, int payloadBits)
        {
            for (int i = 0; i * 8 < payloadBits; i++)
            {
                msg.Write(payload[i], System.Math.Min(8, payloadBits - i * 8));
            }
        }
    }
}
