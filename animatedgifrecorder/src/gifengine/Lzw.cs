/*
 * Converts palette indices to and from GIF LZW data. Encode keeps a dictionary of (prefix code,
 * next index) entries in an open-addressing hash table, writes a code whenever the current string
 * cannot be extended, and widens the code size in step with a decoder. Once 4096 codes are used,
 * it sends a clear code and starts over. BitWriter packs codes least-significant bit first into
 * length-prefixed sub-blocks of at most 255 bytes. Decode joins the sub-blocks and rebuilds the
 * same table from prefix and suffix arrays. It stops at the end code, at a code it cannot resolve,
 * or when bits run out, leaving the remaining pixels 0.
 */
using System;
using System.IO;

namespace gifengine
{
    /// <summary>
    /// GIF variable-length LZW compression of palette indices, in 255-byte data sub-blocks
    /// </summary>
    internal static class Lzw
    {
        /// <summary>
        /// Codes are at most 12 bits wide, so 4096 distinct codes.
        /// </summary>
        const int MaxCodes = 4096;
        /// <summary>
        /// Larger than the number of entries the table can hold, so a probe sequence reaches an
        /// empty slot.
        /// </summary>
        const int HashSize = 5003;

        /// <summary>
        /// Writes the minimum code size byte, the compressed indices in sub-blocks and the block terminator
        /// </summary>
        internal static void Encode(Stream output, byte[] pixels, int minCodeSize)
        {
            // Every pixel value must be below 1 << minCodeSize, or it would be written as a
            // control or dictionary code.
            output.WriteByte((byte)minCodeSize);
            BitWriter writer = new BitWriter(output);
            // With minCodeSize 8, clear is 256, end is 257, the first free code is 258 and codes
            // start 9 bits wide.
            int clear = 1 << minCodeSize;
            int codeSize = minCodeSize + 1;
            int next = clear + 2;
            int[] keys = new int[HashSize];
            int[] codes = new int[HashSize];
            // -1 marks an empty slot because key 0 (prefix 0 followed by index 0) is a real entry.
            for (int i = 0; i < HashSize; i++) keys[i] = -1;

            writer.Write(clear, codeSize);
            if (pixels.Length > 0)
            {
                int prefix = pixels[0];
                for (int i = 1; i < pixels.Length; i++)
                {
                    int c = pixels[i];
                    // prefix is below 4096, so shifting c by 12 packs the pair into one unique
                    // int.
                    int key = (c << 12) | prefix;
                    // With c up to 255 and prefix below 4096, h stays below 4096, inside the
                    // table. Collisions step back by HashSize - h, wrapping at 0.
                    int h = (c << 4) ^ prefix;
                    int step = h == 0 ? 1 : HashSize - h;
                    bool found = false;
                    while (keys[h] != -1)
                    {
                        if (keys[h] == key)
                        {
                            prefix = codes[h];
                            found = true;
                            break;
                        }
                        h -= step;
                        if (h < 0) h += HashSize;
                    }
                    if (found) continue;

                    // The longest known string is emitted at the current width.
                    writer.Write(prefix, codeSize);
                    // With minCodeSize 8, assigning code 512 makes next 513, so later codes are 10
                    // bits.
                    if (next < MaxCodes)
                    {
                        keys[h] = key;
                        codes[h] = next++;
                        // The decoder adds this entry one code later, then widens when its next free code reaches 2^codeSize.
                        if (next > (1 << codeSize) && codeSize < 12) codeSize++;
                    }
                    else
                    {
                        // The table is full, so a clear code is sent at the current 12-bit width
                        // and both sides restart from the initial width.
                        writer.Write(clear, codeSize);
                        for (int j = 0; j < HashSize; j++) keys[j] = -1;
                        codeSize = minCodeSize + 1;
                        next = clear + 2;
                    }
                    // The unmatched index starts the next string.
                    prefix = c;
                }
                // Flushes the string still pending after the last pixel.
                writer.Write(prefix, codeSize);
                // The decoder adds an entry after the last code too, which can widen the end code.
                if (next < MaxCodes && next + 1 > (1 << codeSize) && codeSize < 12) codeSize++;
            }
            // The end code follows; empty input produces only clear and end.
            writer.Write(clear + 1, codeSize);
            writer.Flush();
            // A zero-length sub-block terminates the image data.
            output.WriteByte(0);
        }

        /// <summary>
        /// Reads the sub-blocks at pos (just after the minimum code size byte) and decodes pixelCount indices;
        /// missing data leaves index 0.
        /// </summary>
        internal static byte[] Decode(byte[] data, ref int pos, int minCodeSize, int pixelCount)
        {
            // The sub-blocks are joined first, so codes can span block boundaries. pos ends just
            // after the terminator.
            MemoryStream packed = new MemoryStream();
            while (pos < data.Length)
            {
                int size = data[pos++];
                if (size == 0) break;
                size = Math.Min(size, data.Length - pos);
                packed.Write(data, pos, size);
                pos += size;
            }
            byte[] bytes = packed.ToArray();
            byte[] pixels = new byte[pixelCount];
            // An unusable code size yields all-zero indices, but the data has already been
            // consumed, so the caller's pos stays correct.
            if (minCodeSize < 1 || minCodeSize > 11) return pixels;

            int clear = 1 << minCodeSize;
            int codeSize = minCodeSize + 1;
            int next = clear + 2;
            // Codes below clear are literals whose suffix is the index itself; larger codes chain
            // through prefix.
            int[] prefix = new int[MaxCodes];
            byte[] suffix = new byte[MaxCodes];
            // One slot more than MaxCodes to cover the extra first index pushed in the code ==
            // next case.
            byte[] stack = new byte[MaxCodes + 1];
            for (int i = 0; i < clear; i++) suffix[i] = (byte)i;
            // old is -1 at the start and after a clear; first holds the first index of the last
            // string written.
            int old = -1, first = 0, outPos = 0;
            long bitPos = 0, bitCount = (long)bytes.Length * 8;

            // Stops once every pixel is filled or fewer bits remain than one full code needs.
            while (outPos < pixelCount && bitPos + codeSize <= bitCount)
            {
                int code = 0;
                for (int b = 0; b < codeSize; b++, bitPos++)
                {
                    // Bits are read least-significant first: bit b of the code comes from bit
                    // (bitPos & 7) of byte bitPos >> 3.
                    if ((bytes[bitPos >> 3] & (1 << (int)(bitPos & 7))) != 0) code |= 1 << b;
                }
                if (code == clear)
                {
                    codeSize = minCodeSize + 1;
                    next = clear + 2;
                    old = -1;
                    continue;
                }
                if (code == clear + 1) break;
                // The first code after a clear must be a literal, because no entries exist yet.
                if (old == -1)
                {
                    if (code > clear) break;
                    pixels[outPos++] = (byte)code;
                    old = first = code;
                    continue;
                }
                int inCode = code, top = 0;
                // A code equal to next is not yet defined: it stands for the previous string plus
                // that string's first index. For example, after "ab", code next outputs "aba".
                if (code >= next)
                {
                    if (code > next) break;
                    stack[top++] = (byte)first;
                    code = old;
                }
                // Walks the prefix chain down to a literal, pushing suffixes in reverse order.
                while (code >= clear)
                {
                    stack[top++] = suffix[code];
                    code = prefix[code];
                }
                first = code;
                stack[top++] = (byte)first;
                while (top > 0 && outPos < pixelCount) pixels[outPos++] = stack[--top];
                // Adds the previous string plus the first index of this one. Once the table is
                // full, entries stop until a clear.
                if (next < MaxCodes)
                {
                    prefix[next] = old;
                    suffix[next] = (byte)first;
                    next++;
                    // Widening when next reaches 2^codeSize matches Encode: with minCodeSize 8,
                    // code 512 is added and 10-bit reads begin.
                    if (next == (1 << codeSize) && codeSize < 12) codeSize++;
                }
                // The code as read is kept, not the one substituted for the code == next case.
                old = inCode;
            }
            return pixels;
        }

        /// <summary>
        /// Accumulates bits least-significant first, moves whole bytes into a 255-byte block
        /// buffer, and writes each full block with its length byte.
        /// </summary>
        class BitWriter
        {
            readonly Stream _output;
            readonly byte[] _block = new byte[255];
            int _count;
            int _bits;
            int _bitCount;

            internal BitWriter(Stream output)
            {
                _output = output;
            }

            internal void Write(int code, int size)
            {
                // _bitCount is below 8 before each call, so a code of up to 12 bits fits in the
                // int.
                _bits |= code << _bitCount;
                _bitCount += size;
                while (_bitCount >= 8)
                {
                    Add((byte)_bits);
                    _bits >>= 8;
                    _bitCount -= 8;
                }
            }

            /// <summary>
            /// Pads the last partial byte with zero bits and writes the unfinished block. The block
            /// terminator is left to Encode.
            /// </summary>
            internal void Flush()
            {
                if (_bitCount > 0)
                {
                    Add((byte)_bits);
                    _bits = 0;
                    _bitCount = 0;
                }
                WriteBlock();
            }

            void Add(byte value)
            {
                _block[_count++] = value;
                // A full 255-byte block is written at once, because a sub-block length must fit in
                // one byte.
                if (_count == _block.Length) WriteBlock();
            }

            void WriteBlock()
            {
                // No block is written when empty, because a zero length byte would read as the
                // terminator.
                if (_count == 0) return;
                _output.WriteByte((byte)_count);
                _output.Write(_block, 0, _count);
                _count = 0;
            }
        }
    }
}
