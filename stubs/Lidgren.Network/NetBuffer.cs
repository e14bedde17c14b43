// Replacement for Lidgren.Network, written for Final Days from the game's calls: NetBuffer, a growable bit stream
// (values are packed least significant bit first; reads past the end give zero bits, try-reads return false).
using System;
using System.Text;

namespace Lidgren.Network
{
    public class NetBuffer
    {
        private byte[] _data;
        private int _lengthBits;
        private long _position;

        public NetBuffer() : this(16)
        {
        }

        public NetBuffer(int initialCapacityBytes)
        {
            _data = new byte[Math.Max(initialCapacityBytes, 1)];
        }

        /// <summary>The storage; may be larger than LengthBytes. Settable so that callers can rewrite contents in place.</summary>
        public byte[] Data
        {
            get => _data;
            set => _data = value ?? Array.Empty<byte>();
        }

        public int LengthBits
        {
            get => _lengthBits;
            set
            {
                if (value < 0) throw new ArgumentOutOfRangeException(nameof(value));
                EnsureCapacityBits(value);
                _lengthBits = value;
            }
        }

        public int LengthBytes
        {
            get => NetUtility.BytesToHoldBits(_lengthBits);
            set => LengthBits = value * 8;
        }

        /// <summary>Read position in bits.</summary>
        public long Position
        {
            get => _position;
            set => _position = value;
        }

        public int PositionInBytes => (int)(_position / 8);

        // ---- core bit access -------------------------------------------------------------------------------

        private void EnsureCapacityBits(int bits)
        {
            int bytes = NetUtility.BytesToHoldBits(bits);
            if (bytes <= _data.Length) return;
            var bigger = new byte[Math.Max(bytes, _data.Length * 2)];
            Buffer.BlockCopy(_data, 0, bigger, 0, _data.Length);
            _data = bigger;
        }

        /// <summary>Appends the low numberOfBits (0..64) of value at LengthBits.</summary>
        private void WriteBits(ulong value, int numberOfBits)
        {
            if (numberOfBits < 0 || numberOfBits > 64) throw new ArgumentOutOfRangeException(nameof(numberOfBits));
            EnsureCapacityBits(_lengthBits + numberOfBits);
            int pos = _lengthBits;
            int left = numberOfBits;
            while (left > 0)
            {
                int index = pos >> 3;
                int offset = pos & 7;
                int take = Math.Min(8 - offset, left);
                int mask = ((1 << take) - 1) << offset;
                int bits = ((int)(value & (ulong)((1 << take) - 1))) << offset;
                _data[index] = (byte)((_data[index] & ~mask) | bits);
                value >>= take;
                pos += take;
                left -= take;
            }
            _lengthBits = pos;
        }

        /// <summary>Reads numberOfBits (0..64) starting at the given bit position; bits beyond LengthBits are zero.</summary>
        private ulong PeekBitsAt(long position, int numberOfBits)
        {
            if (numberOfBits < 0 || numberOfBits > 64) throw new ArgumentOutOfRangeException(nameof(numberOfBits));
            ulong result = 0;
            int done = 0;
            long pos = position;
            while (done < numberOfBits)
            {
                int offset = (int)(pos & 7);
                int take = Math.Min(8 - offset, numberOfBits - done);
                long index = pos >> 3;
                int value = 0;
                if (pos < _lengthBits && index < _data.Length)
                {
                    value = (_data[index] >> offset) & ((1 << take) - 1);
                    long overshoot = pos + take - _lengthBits;
                    if (overshoot > 0) value &= (1 << (take - (int)overshoot)) - 1;
                }
                result |= (ulong)value << done;
                done += take;
                pos += take;
            }
            return result;
        }

        private ulong ReadBits(int numberOfBits)
        {
            ulong value = PeekBitsAt(_position, numberOfBits);
            _position += numberOfBits;
            return value;
        }

        private long RemainingBits => _lengthBits - _position;

        // ---- writing ---------------------------------------------------------------------------------------

        public void Write(bool value) => WriteBits(value ? 1UL : 0UL, 1);
        public void Write(byte source) => WriteBits(source, 8);
        public void Write(byte source, int numberOfBits) => WriteBits(source, CheckBits(numberOfBits, 8));
        public void Write(sbyte source) => WriteBits((byte)source, 8);
        public void Write(short source) => WriteBits((ushort)source, 16);
        public void Write(ushort source) => WriteBits(source, 16);
        public void Write(ushort source, int numberOfBits) => WriteBits(source, CheckBits(numberOfBits, 16));
        public void Write(int source) => WriteBits((uint)source, 32);
        public void Write(int source, int numberOfBits) => WriteBits((uint)source, CheckBits(numberOfBits, 32));
        public void Write(uint source) => WriteBits(source, 32);
        public void Write(uint source, int numberOfBits) => WriteBits(source, CheckBits(numberOfBits, 32));
        public void Write(long source) => WriteBits((ulong)source, 64);
        public void Write(long source, int numberOfBits) => WriteBits((ulong)source, CheckBits(numberOfBits, 64));
        public void Write(ulong source) => WriteBits(source, 64);
        public void Write(ulong source, int numberOfBits) => WriteBits(source, CheckBits(numberOfBits, 64));
        public void Write(float source) => WriteBits((uint)BitConverter.SingleToInt32Bits(source), 32);
        public void Write(double source) => WriteBits((ulong)BitConverter.DoubleToInt64Bits(source), 64);

        public void Write(byte[] source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            Write(source, 0, source.Length);
        }

        public void Write(byte[] source, int offsetInBytes, int numberOfBytes)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));
            if ((_lengthBits & 7) == 0)
            {
                EnsureCapacityBits(_lengthBits + numberOfBytes * 8);
                Buffer.BlockCopy(source, offsetInBytes, _data, _lengthBits >> 3, numberOfBytes);
                _lengthBits += numberOfBytes * 8;
                return;
            }
            for (int i = 0; i < numberOfBytes; i++)
            {
                WriteBits(source[offsetInBytes + i], 8);
            }
        }

        /// <summary>Writes a string as its UTF-8 byte count (variable length) followed by the bytes.</summary>
        public void Write(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                WriteVariableUInt32(0);
                return;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(source);
            WriteVariableUInt32((uint)bytes.Length);
            Write(bytes);
        }

        /// <summary>Appends the used bits of another buffer.</summary>
        public void Write(NetBuffer buffer)
        {
            int whole = buffer.LengthBits / 8;
            Write(buffer.Data, 0, whole);
            int rest = buffer.LengthBits - whole * 8;
            if (rest > 0) WriteBits(buffer.PeekBitsAt(whole * 8, rest), rest);
        }

        /// <summary>7 bits per byte, high bit set while more bytes follow. Returns the number of bytes written.</summary>
        public int WriteVariableUInt32(uint value)
        {
            int count = 1;
            while (value >= 0x80)
            {
                WriteBits((value & 0x7F) | 0x80, 8);
                value >>= 7;
                count++;
            }
            WriteBits(value, 8);
            return count;
        }

        /// <summary>Pads with zero bits up to the next byte boundary.</summary>
        public void WritePadBits()
        {
            int pad = (8 - (_lengthBits & 7)) & 7;
            WriteBits(0, pad);
        }

        private static int CheckBits(int numberOfBits, int max)
        {
            if (numberOfBits < 1 || numberOfBits > max)
                throw new ArgumentOutOfRangeException(nameof(numberOfBits), "Expected 1.." + max + " bits");
            return numberOfBits;
        }

        // ---- reading ---------------------------------------------------------------------------------------

        public bool ReadBoolean() => ReadBits(1) != 0;
        public byte ReadByte() => (byte)ReadBits(8);
        public byte ReadByte(int numberOfBits) => (byte)ReadBits(CheckBits(numberOfBits, 8));
        public ushort ReadUInt16() => (ushort)ReadBits(16);
        public ushort ReadUInt16(int numberOfBits) => (ushort)ReadBits(CheckBits(numberOfBits, 16));
        public int ReadInt32() => (int)ReadBits(32);
        public uint ReadUInt32() => (uint)ReadBits(32);
        public uint ReadUInt32(int numberOfBits) => (uint)ReadBits(CheckBits(numberOfBits, 32));
        public long ReadInt64() => (long)ReadBits(64);
        public ulong ReadUInt64() => ReadBits(64);
        public ulong ReadUInt64(int numberOfBits) => ReadBits(CheckBits(numberOfBits, 64));
        public float ReadFloat() => BitConverter.Int32BitsToSingle((int)ReadBits(32));
        public float ReadSingle() => ReadFloat();
        public double ReadDouble() => BitConverter.Int64BitsToDouble((long)ReadBits(64));

        /// <summary>Reads numberOfBits written by Write(int, numberOfBits), sign-extending from the top bit read.</summary>
        public int ReadInt32(int numberOfBits)
        {
            uint raw = (uint)ReadBits(CheckBits(numberOfBits, 32));
            if (numberOfBits == 32) return (int)raw;
            int shift = 32 - numberOfBits;
            return ((int)(raw << shift)) >> shift;
        }

        public long ReadInt64(int numberOfBits)
        {
            ulong raw = ReadBits(CheckBits(numberOfBits, 64));
            if (numberOfBits == 64) return (long)raw;
            int shift = 64 - numberOfBits;
            return ((long)(raw << shift)) >> shift;
        }

        /// <summary>Try-read: false (and nothing consumed) when fewer than 8 bits remain.</summary>
        public bool ReadByte(out byte result)
        {
            if (RemainingBits < 8)
            {
                result = 0;
                return false;
            }
            result = ReadByte();
            return true;
        }

        public byte[] ReadBytes(int numberOfBytes)
        {
            if (numberOfBytes < 0) throw new ArgumentOutOfRangeException(nameof(numberOfBytes));
            var result = new byte[numberOfBytes];
            ReadBytes(result, 0, numberOfBytes);
            return result;
        }

        public void ReadBytes(byte[] into, int offset, int numberOfBytes)
        {
            if ((_position & 7) == 0 && _position + numberOfBytes * 8L <= _lengthBits)
            {
                Buffer.BlockCopy(_data, (int)(_position >> 3), into, offset, numberOfBytes);
                _position += numberOfBytes * 8L;
                return;
            }
            for (int i = 0; i < numberOfBytes; i++)
            {
                into[offset + i] = (byte)ReadBits(8);
            }
        }

        public uint ReadVariableUInt32()
        {
            uint result = 0;
            int shift = 0;
            while (true)
            {
                byte b = (byte)ReadBits(8);
                if (shift < 32) result |= (uint)(b & 0x7F) << shift;
                shift += 7;
                if ((b & 0x80) == 0 || shift >= 35) return result;
            }
        }

        public int ReadVariableInt32()
        {
            uint raw = ReadVariableUInt32();
            return (int)(raw >> 1) ^ -(int)(raw & 1);
        }

        public string ReadString()
        {
            return ReadString(out string result) ? result : string.Empty;
        }

        /// <summary>Try-read: false (and nothing consumed) when the length or the bytes run past the end.</summary>
        public bool ReadString(out string result)
        {
            long start = _position;
            result = string.Empty;
            if (RemainingBits < 8) return false;

            uint byteCount = 0;
            int shift = 0;
            while (true)
            {
                if (RemainingBits < 8 || shift >= 35)
                {
                    _position = start;
                    return false;
                }
                byte b = ReadByte();
                byteCount |= (uint)(b & 0x7F) << shift;
                shift += 7;
                if ((b & 0x80) == 0) break;
            }

            if (byteCount * 8L > RemainingBits)
            {
                _position = start;
                return false;
            }
            if (byteCount == 0) return true;
            result = Encoding.UTF8.GetString(ReadBytes((int)byteCount));
            return true;
        }

        /// <summary>Skips to the next byte boundary.</summary>
        public void SkipPadBits()
        {
            _position = (_position + 7) & ~7L;
        }

        public void SkipPadBits(int numberOfBits)
        {
            _position += numberOfBits;
        }

        // ---- peeking (reads without moving Position) -------------------------------------------------------

        public byte PeekByte() => (byte)PeekBitsAt(_position, 8);
        public byte PeekByte(int numberOfBits) => (byte)PeekBitsAt(_position, CheckBits(numberOfBits, 8));
        public uint PeekUInt32() => (uint)PeekBitsAt(_position, 32);
        public uint PeekUInt32(int numberOfBits) => (uint)PeekBitsAt(_position, CheckBits(numberOfBits, 32));
        /// <summary>Copies the used bytes of the buffer.</summary>
        internal byte[] ToArray()
        {
            var copy = new byte[LengthBytes];
            Buffer.BlockCopy(_data, 0, copy, 0, Math.Min(copy.Length, _data.Length));
            return copy;
        }
    }
}
