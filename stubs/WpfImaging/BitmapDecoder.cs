// Stand-in for WPF's BitmapDecoder and GifBitmapDecoder (PresentationCore.dll), which Mono does not have.
// Like WPF, every GIF image block is a frame of its own: the raw sub-image of its image descriptor, in its
// own size, not composed onto the logical screen. The GIF is parsed and LZW-decoded here.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapDecoder
    {
        public ReadOnlyCollection<BitmapFrame> Frames { get; protected set; }
    }

    public sealed class GifBitmapDecoder : BitmapDecoder
    {
        /// <summary>
        /// The createOptions and cacheOption arguments are ignored in this stub. The whole stream
        /// is read and decoded in the constructor, and every frame becomes 32-bit ARGB with the
        /// transparent index turned into alpha 0. WPF differs on both counts: with
        /// BitmapCacheOption.None it reads the image from the stream only when asked, and
        /// PreservePixelFormat keeps a GIF frame's indexed pixel format and palette.
        /// </summary>
        public GifBitmapDecoder(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption)
        {
            BinaryReader reader = new BinaryReader(bitmapStream);
            string signature = new string(reader.ReadChars(6));
            if (signature != "GIF87a" && signature != "GIF89a")
                throw new NotSupportedException("No imaging component suitable to complete this operation was found.");

            reader.ReadUInt16(); // logical screen width
            reader.ReadUInt16(); // logical screen height
            byte flags = reader.ReadByte();
            reader.ReadByte(); // background colour index
            reader.ReadByte(); // pixel aspect ratio
            int[] globalTable = (flags & 0x80) != 0 ? ReadColourTable(reader, flags) : null;

            List<BitmapFrame> frames = new List<BitmapFrame>();
            int transparentIndex = -1;
            int block;
            while ((block = bitmapStream.ReadByte()) != -1 && block != 0x3B)
            {
                if (block == 0x21)
                {
                    byte label = reader.ReadByte();
                    byte[] data = ReadSubBlocks(reader);
                    // Graphic control extension: its transparent index holds for the next image only.
                    if (label == 0xF9 && data.Length >= 4)
                        transparentIndex = (data[0] & 1) != 0 ? data[3] : -1;
                }
                else if (block == 0x2C)
                {
                    frames.Add(ReadImage(reader, globalTable, transparentIndex));
                    transparentIndex = -1;
                }
                else
                    break;
            }
            if (frames.Count == 0)
                throw new NotSupportedException("The GIF holds no image.");
            Frames = new ReadOnlyCollection<BitmapFrame>(frames);
        }

        static int[] ReadColourTable(BinaryReader reader, byte flags)
        {
            int[] table = new int[2 << (flags & 7)];
            byte[] rgb = reader.ReadBytes(3 * table.Length);
            for (int i = 0; i < table.Length; i++)
                table[i] = unchecked((int)0xFF000000) | (rgb[3 * i] << 16) | (rgb[3 * i + 1] << 8) | rgb[3 * i + 2];
            return table;
        }

        static byte[] ReadSubBlocks(BinaryReader reader)
        {
            MemoryStream data = new MemoryStream();
            int size;
            while ((size = reader.ReadByte()) != 0)
                data.Write(reader.ReadBytes(size), 0, size);
            return data.ToArray();
        }

        static BitmapFrame ReadImage(BinaryReader reader, int[] globalTable, int transparentIndex)
        {
            reader.ReadUInt16(); // left
            reader.ReadUInt16(); // top
            int width = reader.ReadUInt16();
            int height = reader.ReadUInt16();
            byte flags = reader.ReadByte();
            int[] table = (flags & 0x80) != 0 ? ReadColourTable(reader, flags) : globalTable;
            int minCodeSize = reader.ReadByte();
            if (minCodeSize > 11)
                throw new NotSupportedException("Bad LZW code size in the GIF.");
            byte[] indices = DecodeLzw(ReadSubBlocks(reader), minCodeSize, width * height);

            int[] rows = new int[height];
            if ((flags & 0x40) != 0)
            {
                // Interlaced: rows 0, 8, 16...; then 4, 12...; then 2, 6...; then 1, 3...
                int row = 0;
                int[] start = { 0, 4, 2, 1 }, step = { 8, 8, 4, 2 };
                for (int pass = 0; pass < 4; pass++)
                    for (int y = start[pass]; y < height; y += step[pass])
                        rows[row++] = y;
            }
            else
                for (int y = 0; y < height; y++)
                    rows[y] = y;

            int[] pixels = new int[width * height];
            for (int r = 0; r < height; r++)
                for (int x = 0; x < width; x++)
                {
                    int index = indices[r * width + x];
                    int colour = (table != null && index < table.Length) ? table[index] : unchecked((int)0xFF000000);
                    if (index == transparentIndex)
                        colour &= 0x00FFFFFF;
                    pixels[rows[r] * width + x] = colour;
                }
            return new BitmapFrame(width, height, pixels);
        }

        static byte[] DecodeLzw(byte[] data, int minCodeSize, int pixelCount)
        {
            byte[] pixels = new byte[pixelCount];
            short[] prefix = new short[4096];
            byte[] suffix = new byte[4096];
            byte[] stack = new byte[4097];
            int clear = 1 << minCodeSize;
            for (int i = 0; i < clear && i < 4096; i++)
                suffix[i] = (byte)i;
            int codeSize = minCodeSize + 1, next = clear + 2, old = -1;
            int bits = 0, datum = 0, pos = 0, outPos = 0;
            byte first = 0;
            while (outPos < pixelCount)
            {
                while (bits < codeSize)
                {
                    if (pos >= data.Length)
                        return pixels;
                    datum |= data[pos++] << bits;
                    bits += 8;
                }
                int code = datum & ((1 << codeSize) - 1);
                datum >>= codeSize;
                bits -= codeSize;

                if (code == clear)
                {
                    codeSize = minCodeSize + 1;
                    next = clear + 2;
                    old = -1;
                    continue;
                }
                if (code == clear + 1)
                    break;
                if (old == -1)
                {
                    first = suffix[code];
                    pixels[outPos++] = first;
                    old = code;
                    continue;
                }

                int inCode = code, sp = 0;
                if (code >= next)
                {
                    stack[sp++] = first;
                    code = old;
                }
                while (code >= clear)
                {
                    stack[sp++] = suffix[code];
                    code = prefix[code];
                }
                first = suffix[code];
                stack[sp++] = first;
                if (next < 4096)
                {
                    prefix[next] = (short)old;
                    suffix[next] = first;
                    next++;
                    if (next == (1 << codeSize) && codeSize < 12)
                        codeSize++;
                }
                old = inCode;
                while (sp > 0 && outPos < pixelCount)
                    pixels[outPos++] = stack[--sp];
            }
            return pixels;
        }
    }
}
