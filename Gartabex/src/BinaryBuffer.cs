/*
 * Wraps a byte array with typed reads and writes at byte offsets, bit-field access at bit offsets,
 * and lazy enumerations over the same array. Fixed-width values go through BitConverter, so they
 * use the machine's byte order. Bit fields are numbered from the least significant bit of each
 * byte upward and continue into the next byte after bit 7. All reads and writes share the one Data
 * array, and Clone copies it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace Gartabex
{
    [Serializable]
    public class BinaryBuffer : IEnumerable<byte>, IEnumerable, ICloneable
    {
        /// <summary>
        /// The array constructor keeps the caller's array by reference, so writes through either
        /// one show in the other; only Clone makes a separate copy.
        /// </summary>
        public byte[] Data { get; private set; }

        public BinaryBuffer(int size)
        {
            Data = new byte[size];
        }

        public BinaryBuffer(byte[] buffer)
        {
            Data = buffer;
        }

        public long GetLong(int byteOffset)
        {
            return BitConverter.ToInt64(Data, byteOffset);
        }

        public int GetInt(int byteOffset)
        {
            return BitConverter.ToInt32(Data, byteOffset);
        }

        public uint GetDWord(int byteOffset)
        {
            return BitConverter.ToUInt32(Data, byteOffset);
        }

        public short GetShort(int byteOffset)
        {
            return BitConverter.ToInt16(Data, byteOffset);
        }

        public ushort GetWord(int byteOffset)
        {
            return BitConverter.ToUInt16(Data, byteOffset);
        }

        public byte GetByte(int byteOffset)
        {
            return Data[byteOffset];
        }

        /// <summary>
        /// Bit i of the result comes from buffer bit bitOffset+i, counted low bit first. Example:
        /// Data[0] = 1011 0100 and GetBits(2, 3) read bits 2, 3 and 4 as 1, 0 and 1, giving 5. With
        /// 32 bits the last bit lands in the sign bit, so the result can be negative.
        /// </summary>
        public int GetBits(int bitOffset, int numberOfBits)
        {
            if (numberOfBits < 1 || numberOfBits > 32)
            {
                throw new ArgumentException("GetBits can return 1 - 32 bits.", "numberOfBits");
            }
            int byteIndex = bitOffset / 8;
            bitOffset %= 8;
            var out_value = 0;
            var valueMask = 1;
            for (var i = 0; i < numberOfBits; ++i)
            {
                if ((Data[byteIndex] & (1 << bitOffset)) != 0)
                {
                    out_value |= valueMask;
                }
                valueMask <<= 1;
                bitOffset++;
                if (bitOffset == 8)
                {
                    bitOffset = 0;
                    byteIndex++;
                }
            }
            return out_value;
        }

        /// <summary>
        /// Reads numberOfBits-1 value bits in the same way, then treats the last bit as the sign
        /// and fills every higher bit with ones. Example: the 3-bit field 101 gives 1 from its low
        /// bits; the sign bit then ORs in -1 &lt;&lt; 2 (…11111100), giving -3. A 1-bit field reads
        /// as 0 or -1.
        /// </summary>
        public int GetSignedBits(int bitOffset, int numberOfBits)
        {
            if (numberOfBits < 1 || numberOfBits > 32)
            {
                throw new ArgumentException("GetSignedBits can return 1 - 32 bits.", "numberOfBits");
            }
            int byteIndex = bitOffset / 8;
            bitOffset %= 8;
            var out_value = 0;
            var valueMask = 1;
            for (var i = 0; i < (numberOfBits - 1); ++i)
            {
                if ((Data[byteIndex] & (1 << bitOffset)) != 0)
                {
                    out_value |= valueMask;
                }
                valueMask <<= 1;
                bitOffset++;
                if (bitOffset == 8)
                {
                    bitOffset = 0;
                    byteIndex++;
                }
            }
            if ((Data[byteIndex] & (1 << bitOffset)) != 0)
            {
                out_value |= ((-1) << (numberOfBits - 1));
            }
            return out_value;
        }

        public double GetDouble(int byteOffset)
        {
            return BitConverter.ToDouble(this.Data, byteOffset);
        }

        public float GetFloat(int byteOffset)
        {
            return BitConverter.ToSingle(this.Data, byteOffset);
        }

        public void SetLong(long value, int byteOffset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, Data, byteOffset, 8);
        }

        public void SetInt(int value, int byteOffset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, Data, byteOffset, 4);
        }

        public void SetDWord(uint value, int byteOffset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, Data, byteOffset, 4);
        }

        public void SetShort(short value, int byteOffset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, Data, byteOffset, 2);
        }

        public void SetWord(ushort value, int byteOffset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, Data, byteOffset, 2);
        }

        public void SetByte(byte value, int byteOffset)
        {
            Data[byteOffset] = value;
        }

        /// <summary>
        /// Writes the low numberOfBits of value, low bit first, setting or clearing each target bit
        /// and leaving the other bits of those bytes untouched; bits of value above that width are
        /// ignored.
        /// </summary>
        public void SetBits(int value, int bitOffset, int numberOfBits)
        {
            if (numberOfBits < 1 || numberOfBits > 32)
            {
                throw new ArgumentException("SetBits can set 1 - 32 bits.", "numberOfBits");
            }
            int byteIndex = bitOffset / 8;
            bitOffset %= 8;
            for (var i = 0; i < numberOfBits; ++i)
            {
                int mask = (1 << bitOffset);
                if ((value & 1) == 0)
                {
                    Data[byteIndex] &= (byte)(~mask);
                }
                else
                {
                    Data[byteIndex] |= (byte)mask;
                }
                value >>= 1;
                bitOffset++;
                if (bitOffset == 8)
                {
                    bitOffset = 0;
                    byteIndex++;
                }
            }
        }

        public void SetDouble(double value, int byteOffset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, Data, byteOffset, 8);
        }

        public void SetFloat(float value, int byteOffset)
        {
            Buffer.BlockCopy(BitConverter.GetBytes(value), 0, Data, byteOffset, 4);
        }   

        /// <summary>
        /// Steps 4 bytes at a time from byteOffset while 4 whole bytes remain, so a partial tail is
        /// dropped. Example: a 10-byte buffer yields offsets 0 and 4 and skips the last two bytes.
        /// </summary>
        public IEnumerable<int> Ints(int byteOffset = 0)
        {
            for (var i = byteOffset; i < Data.Length - 3; i += 4)
                yield return BitConverter.ToInt32(Data, i);
        }

        public IEnumerable<uint> DWords(int byteOffset = 0)
        {
            for (var i = byteOffset; i < Data.Length - 3; i += 4)
                yield return BitConverter.ToUInt32(Data, i);
        }

        public IEnumerable<short> Shorts(int byteOffset = 0)
        {
            for (var i = byteOffset; i < Data.Length - 1; i += 2)
                yield return BitConverter.ToInt16(Data, i);
        }

        public IEnumerable<ushort> Words(int byteOffset = 0)
        {
            for (var i = byteOffset; i < Data.Length - 1; i += 2)
                yield return BitConverter.ToUInt16(Data, i);
        }

        /// <summary>
        /// byteOffset counts bytes and is turned into a bit position. Elements sit back to back,
        /// each elementBits wide, and a partial last element is dropped. Example: 3 bytes (24 bits)
        /// with elementBits 5 yield starts 0, 5, 10 and 15, and the last 4 bits are skipped. A
        /// width outside 1 to 32 throws only when enumeration reaches GetBits.
        /// </summary>
        public IEnumerable<int> Bits(int elementBits, int byteOffset = 0)
        {
            for (var i = byteOffset * 8; i < Data.Length * 8 - elementBits + 1; i+= elementBits)
                yield return GetBits(i, elementBits);
        }

        public IEnumerable<int> SignedBits(int elementBits, int byteOffset = 0)
        {
            for (var i = byteOffset * 8; i < Data.Length * 8 - elementBits + 1; i += elementBits)
                yield return GetSignedBits(i, elementBits);
        }

        public IEnumerable<double> Doubles(int byteOffset = 0)
        {
            for (var i = byteOffset; i < Data.Length - 7; i += 8)
                yield return BitConverter.ToDouble(Data, i);
        }

        public IEnumerator<byte> GetEnumerator()
        {
            for (var i = 0; i < Data.Length; i++)
                yield return Data[i];
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Copies the array, so the clone and the original no longer share writes.
        /// </summary>
        public object Clone()
        {
            return new BinaryBuffer(Data.Clone() as byte[]);
        }
    }
}
