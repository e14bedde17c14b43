/*
 * Packs game values into Lidgren messages with fewer bits than the raw types use, and reads them
 * back. Floats become fixed-point integers or bit fields spread over a range. Integers use a
 * variable-length code in which chunks grow as long as a continue bit is set. Byte arrays are
 * Deflate-compressed and length-prefixed. Each Read method must be called in the same order, and
 * with the same scale, bit count and code sizes, as its matching Write, since nothing in the
 * stream records which encoding was used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using FinalDays.Common.Helpers;
using Lidgren.Network;
using Microsoft.Xna.Framework;

namespace FinalDays.Common.Extensions
{
    public static class LidgrenNetworkExtensions
    {
        #region Angles
        public static void WriteAngle(this NetOutgoingMessage msg, float angle)
        {
            // With the default 8 bits, angle 0 maps to unit 0.5, scaled by 255 to 127.5, which
            // Convert rounds to 128; reading gives -π + (128/255)·2π ≈ 0.0123, so small errors
            // appear even at zero.
            WriteAngle(msg, angle, 8);
        }

        public static void WriteAngle(this NetOutgoingMessage msg, float angle, int numberOfBits)
        {
            // WrapAngle brings the angle into [-π, π] first, so values outside that span keep
            // their direction instead of being clamped to the ends of the range.
            WriteRangedFloatingPoint(msg, MathHelper.WrapAngle(angle), MathHelper.Pi, numberOfBits);
        }

        public static float ReadAngle(this NetIncomingMessage msg)
        {
            return ReadAngle(msg, 8);
        }

        public static float ReadAngle(this NetIncomingMessage msg, int numberOfBits)
        {
            return ReadRangedFloatingPoint(msg, (float) Math.PI, numberOfBits);
        }
        #endregion

        #region Vectors
        public static void Write(this NetOutgoingMessage msg, Vector2 source)
        {
            // Writes two full 32-bit floats with no quantization, so this costs 64 bits per
            // vector.
            msg.Write(source.X);
            msg.Write(source.Y);
        }

        public static Vector2 ReadVector2(this NetIncomingMessage msg)
        {
            return new Vector2(
                msg.ReadFloat(),
                msg.ReadFloat());
        }
        #endregion

        #region Fixed point encoding
        public static int WriteFixedPoint(this NetOutgoingMessage msg, float value, int scaleFactor)
        {
            return WriteFixedPoint(msg, value, scaleFactor, ByteCodeSize);
        }

        public static int WriteFixedPoint(this NetOutgoingMessage msg, float value, int scaleFactor, params int[] codeSizes)
        {
            // Scaling by scaleFactor sets the precision: with scale 32, a value of 1.5 becomes 48,
            // and the resolution is 1/32. Convert.ToInt32 rounds to the nearest integer instead of
            // truncating.
            int quantizedIntegerValue = Convert.ToInt32(value * scaleFactor);
            return WriteVariableInt(msg, quantizedIntegerValue, codeSizes);
        }

        public static float ReadFixedPoint(this NetIncomingMessage msg, int scaleFactor)
        {
            return ReadFixedPoint(msg, scaleFactor, ByteCodeSize);
        }

        public static float ReadFixedPoint(this NetIncomingMessage msg, int scaleFactor, params int[] codeSizes)
        {
            // Dividing by the same scaleFactor undoes the write; a mismatched factor silently
            // rescales the value.
            return (float) ReadVariableInt32(msg, codeSizes) / scaleFactor;
        }

        public static int WriteUnsignedFixedPoint(this NetOutgoingMessage msg, float value, int scaleFactor)
        {
            return WriteUnsignedFixedPoint(msg, value, scaleFactor, ByteCodeSize);
        }

        public static int WriteUnsignedFixedPoint(this NetOutgoingMessage msg, float value, int scaleFactor, params int[] codeSizes)
        {
            // Convert.ToUInt32 throws OverflowException for negative results, so callers must pass
            // non-negative values (see WriteAbsolutePosition).
            uint quantizedIntegerValue = Convert.ToUInt32(value * scaleFactor);
            return WriteVariableInt(msg, quantizedIntegerValue, codeSizes);
        }

        public static float ReadUnsignedFixedPoint(this NetIncomingMessage msg, int scaleFactor)
        {
            return ReadUnsignedFixedPoint(msg, scaleFactor, ByteCodeSize);
        }

        public static float ReadUnsignedFixedPoint(this NetIncomingMessage msg, int scaleFactor, params int[] codeSizes)
        {
            return (float) ReadVariableUInt32(msg, codeSizes) / scaleFactor;
        }

        public static void WriteUnitFloatingPoint(this NetOutgoingMessage msg, double value, int numberOfBits)
        {
            WriteRangedFloatingPoint(msg, value, 0.0, 1.0, numberOfBits);
        }

        public static void WriteRangedFloatingPoint(this NetOutgoingMessage msg, double value, double limit, int numberOfBits)
        {
            WriteRangedFloatingPoint(msg, value, -limit, limit, numberOfBits);
        }

        public static void WriteRangedFloatingPoint(this NetOutgoingMessage msg, double value, double min, double max, int numberOfBits)
        {
            // The value is normalized to [0, 1] and clamped, so out-of-range input is written as
            // min or max rather than failing.
            double unitValue = MyMath.Clamp((value - min) / (max - min), 0.0, 1.0);
            // This is the largest integer that fits in numberOfBits bits; for 8 bits it is 255,
            // giving 256 evenly spaced levels that include both endpoints exactly.
            long quantizedIntegerValue = (1 << numberOfBits) - 1;
            msg.Write(Convert.ToUInt32(unitValue * quantizedIntegerValue), numberOfBits);
        }

        public static double ReadUnitFloatingPoint(this NetIncomingMessage msg, int numberOfBits)
        {
            return ReadRangedFloatingPoint(msg, 0.0, 1.0, numberOfBits);
        }

        public static float ReadRangedFloatingPoint(this NetIncomingMessage msg, float limit, int numberOfBits)
        {
            return (float) ReadRangedFloatingPoint(msg, (double) limit, numberOfBits);
        }

        public static double ReadRangedFloatingPoint(this NetIncomingMessage msg, double limit, int numberOfBits)
        {
            return ReadRangedFloatingPoint(msg, -limit, limit, numberOfBits);
        }

        public static float ReadRangedFloatingPoint(this NetIncomingMessage msg, float min, float max, int numberOfBits)
        {
            return (float) ReadRangedFloatingPoint(msg, (double) min, (double) max, numberOfBits);
        }

        public static double ReadRangedFloatingPoint(this NetIncomingMessage msg, double min, double max, int numberOfBits)
        {
            double quantizedIntegerValue = (1 << numberOfBits) - 1;
            // Reads the raw integer and divides by the same maximum the writer used, so 0 decodes
            // to min and the all-ones value decodes to max.
            double unitValue = msg.ReadUInt32(numberOfBits) / quantizedIntegerValue;
            return min + unitValue * (max - min);
        }
        #endregion

        #region Quantizing positions
        public static void WriteRelativePosition(this NetOutgoingMessage msg, Vector2 position, int scaleFactor = 32)
        {
            // Uses the signed form because relative offsets may be negative. With scale 32, an
            // offset of 1.5 becomes 48, which ZigZag turns into 96; that fits in 7 bits, so it
            // costs 8 bits.
            msg.WriteFixedPoint(position.X, scaleFactor, ByteThenNibblesCodeSizes);
            msg.WriteFixedPoint(position.Y, scaleFactor, ByteThenNibblesCodeSizes);
        }

        public static Vector2 ReadRelativePosition(this NetIncomingMessage msg, int scaleFactor = 32)
        {
            return new Vector2(
                msg.ReadFixedPoint(scaleFactor, ByteThenNibblesCodeSizes),
                msg.ReadFixedPoint(scaleFactor, ByteThenNibblesCodeSizes));
        }

        public static void WriteAbsolutePosition(this NetOutgoingMessage msg, Vector2 position, int scaleFactor = 32)
        {
            // Negative coordinates are raised to 0 before encoding, since the unsigned conversion
            // would otherwise throw; a negative position therefore arrives as 0.
            msg.WriteUnsignedFixedPoint(Math.Max(position.X, 0), scaleFactor, ByteThenNibblesCodeSizes);
            msg.WriteUnsignedFixedPoint(Math.Max(position.Y, 0), scaleFactor, ByteThenNibblesCodeSizes);
        }

        public static Vector2 ReadAbsolutePosition(this NetIncomingMessage msg, int scaleFactor = 32)
        {
            return new Vector2(
                msg.ReadUnsignedFixedPoint(scaleFactor, ByteThenNibblesCodeSizes),
                msg.ReadUnsignedFixedPoint(scaleFactor, ByteThenNibblesCodeSizes));
        }
        #endregion

        #region Quantizing velocities
        public static void WriteLinearVelocity(this NetOutgoingMessage msg, Vector2 linearVelocity, int numberOfBits = 16, float maxSpeed = 120f)
        {
            var speed = linearVelocity.Length();
            // Scaling the whole vector, rather than clamping each component, keeps its direction.
            // Afterwards each component lies within ±maxSpeed, so the per-component range below
            // never clips.
            if (speed > maxSpeed)
            {
                // Cap the velocity.
                linearVelocity *= maxSpeed / speed;
            }

            // With the defaults, each component spans 240 units over 65535 steps, a resolution of
            // about 0.0037.
            msg.WriteRangedFloatingPoint(linearVelocity.X, maxSpeed, numberOfBits);
            msg.WriteRangedFloatingPoint(linearVelocity.Y, maxSpeed, numberOfBits);
        }

        public static Vector2 ReadLinearVelocity(this NetIncomingMessage msg, int numberOfBits = 16, float maxSpeed = 120f)
        {
            return new Vector2(msg.ReadRangedFloatingPoint(maxSpeed, numberOfBits),
                               msg.ReadRangedFloatingPoint(maxSpeed, numberOfBits));
        }

        public static void WriteAngularVelocity(this NetOutgoingMessage msg,
                                                float angularVelocity,
                                                int numberOfBits = 16,
                                                float maxSpeed = 94.24778f)
        {
            // Values beyond ±maxSpeed are clamped by WriteRangedFloatingPoint rather than scaled.
            msg.WriteRangedFloatingPoint(angularVelocity, maxSpeed, numberOfBits);
        }

        public static float ReadAngularVelocity(this NetIncomingMessage msg, int numberOfBits = 16, float maxSpeed = 94.24778f)
        {
            return msg.ReadRangedFloatingPoint(maxSpeed, numberOfBits);
        }
        #endregion

        #region Compressed Data
        /// <summary>
        /// Limits the inflated output of Decompress to 16 MiB, whatever the compressed length.
        /// </summary>
        private const int MaxDecompressedBytes = 16 * 1024 * 1024;

        public static int WriteCompressedBytes(this NetOutgoingMessage msg, byte[] source)
        {
            var compressedBytes = Compress(source);

            int bytesWritten = 0;
            // The count reported for the length prefix is added to the payload length, so the
            // result is a byte count. WriteVariableInt returns bits instead.
            bytesWritten += msg.WriteVariableUInt32((uint) compressedBytes.Length);
            bytesWritten += compressedBytes.Length;
            msg.Write(compressedBytes);

            return bytesWritten;
        }

        public static byte[] ReadCompressedBytes(this NetIncomingMessage msg)
        {
            // Reads the length prefix that WriteCompressedBytes wrote before the Deflate data.
            int compressedLength = (int)msg.ReadVariableUInt32();
            var compressedBytes = msg.ReadBytes(compressedLength);

            return Decompress(compressedBytes);
        }

        private static byte[] Compress(byte[] input)
        {
            using (var outputStream = new MemoryStream())
            {
                // The DeflateStream must be disposed before ToArray, because disposal flushes the
                // final compressed block into outputStream.
                using (var deflate = new DeflateStream(outputStream, CompressionMode.Compress))
                {
                    deflate.Write(input, 0, input.Length);
                }

                return outputStream.ToArray();
            }
        }

        private static byte[] Decompress(byte[] input)
        {
            using (var outputStream = new MemoryStream())
            {
                using (var inputStream = new MemoryStream(input))
                {
                    using (var deflate = new DeflateStream(inputStream, CompressionMode.Decompress))
                    {
                        var buffer = new byte[4096];
                        int read;
                        while ((read = deflate.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // The size is checked before each chunk is written, so the buffer
                            // never grows beyond the limit before the exception is thrown.
                            if (outputStream.Length + read > MaxDecompressedBytes)
                            {
                                throw new InvalidDataException("Compressed data inflates past " + MaxDecompressedBytes + " bytes");
                            }
                            outputStream.Write(buffer, 0, read);
                        }
                    }
                }

                return outputStream.ToArray();
            }
        }
        #endregion

        #region Variable length encoding
        // Notes on the encoding scheme:
        // I use ZigZag (also from Protocol Buffers) to manage negative numbers. Normal two's-complement uses
        // every bit to store the number, which leaves nothing for our use bit at the front. I could use bit
        // manipulation to put the use bit after the sign bit, but that would make all non-negative numbers
        // an extra two bytes instead of one, and most of the numbers I use are positive anyway. So ZigZag encoding
        // robs us of half of the range of a 32-bit integer (since the negatives have to go somewhere) but keeps
        // our float-to-int conversions reasonable.

        // Each number is encoded with space for a use bit, and then a hard-coded smaller number of bits.
        // If that's only enough bits for the value, or less, then we write just a zero bit and then the value.
        // If the value won't fit, it writes a use bit, and reads another chunk, repeating the process.
        // At the end, the reader take a look at that first use bit - if it was a zero, then there's no second chunk,
        // and it can convert back from ZigZag to signed. If the bit is 1, then there's another chunk, repeat until
        // you get a zero use bit.
        public static readonly int[] ByteCodeSize = new[] { 7 };
        /// <summary>
        /// Each entry is the number of value bits in a chunk. Past the end of the array, the last
        /// entry repeats, so {7, 3} means 7 bits first and then 3 more bits per extra chunk.
        /// </summary>
        public static readonly int[] NibbleCodeSize = new[] { 3 };
        public static readonly int[] ByteThenNibblesCodeSizes = new[] { 7, 3 };

        /// <summary>
        /// ZigZag example: -3 shifted left is -6, and -3 shifted right arithmetically is -1; -6 XOR
        /// -1 gives 5. Small magnitudes of either sign therefore stay small.
        /// </summary>
        public static int WriteVariableInt(this NetOutgoingMessage msg, int value, params int[] codeSizes)
        {
            // Zig zag encode the value
            uint adjustedValue = (uint) ((value << 1) ^ (value >> 31));

            return WriteVariableInt(msg, adjustedValue, codeSizes);
        }

        public static int WriteVariableInt(this NetOutgoingMessage msg, uint value, params int[] codeSizes)
        {
            int remainingBits = codeSizes[0];
            int codeSizeIndex = 0;
            int useBits = 0;

            // The loop grows the field until the value fits. With {7, 3}, the value 200 is at
            // least 128, so one continue bit is written and the field becomes 10 bits; 200 is
            // below 1024, so the loop stops. The result is 1 + 1 + 10 = 12 bits.
            while (value >= (1UL << remainingBits))
            {
                codeSizeIndex = Math.Min(codeSizeIndex + 1, codeSizes.Length - 1);
                remainingBits += codeSizes[codeSizeIndex];
                msg.Write(true); // Use bit
                useBits++;
            }

            msg.Write(false); // Unused/Use bit
            // The field is capped at 32 bits, the most msg.Write can take for a uint, even though
            // enough continue bits could sum past it. The reader applies the same cap.
            remainingBits = Math.Min(remainingBits, 32);
            msg.Write(value, remainingBits);

            // Returns the total number of bits written: one per continue bit, one for the final
            // zero bit, and the field width.
            return useBits + 1 + remainingBits;
        }

        public static int ReadVariableInt32(this NetIncomingMessage msg, params int[] codeSizes)
        {
            uint value = msg.ReadVariableUInt32(codeSizes);

            // Reverses ZigZag: 5 shifted right is 2, and the low bit 1 becomes the mask -1; 2 XOR
            // -1 gives -3.
            return (int) (value >> 1) ^ -((int) value & 1);
        }

        public static uint ReadVariableUInt32(this NetIncomingMessage msg, params int[] codeSizes)
        {
            int remainingBits = codeSizes[0];
            int codeSizeIndex = 0;

            // Each set bit adds one chunk, using the same code-size rule as the writer, so both
            // sides reach the same field width before reading the value.
            while (msg.ReadBoolean() == true)
            {
                codeSizeIndex = Math.Min(codeSizeIndex + 1, codeSizes.Length - 1);
                remainingBits += codeSizes[codeSizeIndex];
            }

            return msg.ReadUInt32(Math.Min(remainingBits, 32));
        }
        #endregion

        #region Colors
        public static void Write(this NetOutgoingMessage msg, Color color, int bitsPerChannel = 8, bool includeAlpha = true)
        {
            // Each channel is scaled to [0, 1] and then spread over bitsPerChannel bits. At 8
            // bits, 255 maps back to 255 and 0 to 0, so common colors round-trip.
            msg.WriteRangedFloatingPoint(color.R / 255.0, 0, 1, bitsPerChannel);
            msg.WriteRangedFloatingPoint(color.G / 255.0, 0, 1, bitsPerChannel);
            msg.WriteRangedFloatingPoint(color.B / 255.0, 0, 1, bitsPerChannel);
            if (includeAlpha)
            {
                msg.WriteRangedFloatingPoint(color.A / 255.0, 0, 1, bitsPerChannel);
            }
        }

        public static Color ReadColor(this NetIncomingMessage msg, int bitsPerChannel = 8, bool includeAlpha = true)
        {
            var r = msg.ReadRangedFloatingPoint(0, 1, bitsPerChannel);
            var g = msg.ReadRangedFloatingPoint(0, 1, bitsPerChannel);
            var b = msg.ReadRangedFloatingPoint(0, 1, bitsPerChannel);
            // When alpha was not sent, the color is read as fully opaque. The includeAlpha flag
            // must match the writer, or every following field shifts.
            var a = includeAlpha ? msg.ReadRangedFloatingPoint(0, 1, bitsPerChannel) : 1.0;

            return new Color(r, g, b, (float) a);
        }
        #endregion

        #region Other
        public static bool ReadInt64(this NetIncomingMessage msg, out long result)
        {
            // Checks the unread bit count first, so a short message returns false and result 0
            // instead of reading past the end.
            if (msg.LengthBits - msg.Position < 64)
            {
                result = 0;
                return false;
            }

            result = msg.ReadInt64();
            return true;
        }

        public static int RemainingBits(this NetBuffer buffer)
        {
            // Position counts bits, so this is the number of unread bits.
            return buffer.LengthBits - (int) buffer.Position;
        }
        #endregion
    }
}
