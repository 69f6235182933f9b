/*
 * Parses a whole GIF file held in memory into a list of frames plus an optional loop count. After
 * the header and optional global colour table, Decode walks the blocks in order. Extensions only
 * store pending settings: graphic control values, comment text and loop count. Each image
 * descriptor turns those pending settings and its LZW-decoded indices into a GifFrame, then clears
 * the settings. Parsing ends quietly at the trailer, at an unknown block or at the end of the
 * data, and keeps the frames read so far; only a short or non-GIF header throws.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace gifengine
{
    /// <summary>
    /// The Netscape application extension: how many times the animation repeats (0 = forever)
    /// </summary>
    public class NetscapeExtension
    {
        internal NetscapeExtension(int loopCount)
        {
            LoopCount = loopCount;
        }

        public int LoopCount { get; private set; }
    }

    /// <summary>
    /// Reads a GIF file. Each frame holds its own image (the raw sub-image as an 8-bit indexed bitmap
    /// with its colour table) and the settings of its graphic control extension and comment.
    /// </summary>
    public class GifDecoder : GifComponent
    {
        /// <summary>
        /// The whole file is read at once, and errors from File.ReadAllBytes or Decode leave the
        /// constructor. Frames must exist before Decode runs, because Decode appends to it.
        /// </summary>
        public GifDecoder(string fileName)
        {
            Frames = new List<GifFrame>();
            Decode(File.ReadAllBytes(fileName));
        }

        public List<GifFrame> Frames { get; private set; }

        /// <summary>
        /// The looping block; null when the file has none
        /// </summary>
        public NetscapeExtension NetscapeExtension { get; private set; }

        /// <summary>
        /// Frames are created with ownsImage set, so disposing each frame disposes its bitmap; an
        /// Image taken from a frame is unusable afterwards.
        /// </summary>
        public override void Dispose()
        {
            foreach (GifFrame frame in Frames)
            {
                frame.Dispose();
            }
            base.Dispose();
        }

        private void Decode(byte[] data)
        {
            // Thirteen bytes are the six-byte signature and version plus the seven-byte logical
            // screen descriptor. Only "GIF" is checked, so any version text passes.
            if (data.Length < 13 || Encoding.ASCII.GetString(data, 0, 3) != "GIF")
            {
                throw new InvalidDataException("Not a GIF file");
            }
            int pos = 13;
            Color[] globalTable = null;
            // Byte 10 is the screen descriptor's packed field: the top bit says a global table
            // follows, and the low three bits n give 2^(n+1) entries.
            if ((data[10] & 0x80) != 0)
            {
                globalTable = ReadTable(data, ref pos, data[10] & 7);
            }

            // Pending values from the latest graphic control extension; transparentIndex -1 means
            // none. A second extension before the same image overwrites the first.
            int delay = 0, disposal = 0, transparentIndex = -1;
            bool userInput = false;
            StringBuilder comment = new StringBuilder();
            while (pos < data.Length)
            {
                int block = data[pos++];
                if (block == 0x3B)
                {
                    break;
                }
                // The sub-blocks are consumed whatever the label, so unknown extensions are
                // skipped.
                if (block == 0x21 && pos < data.Length)
                {
                    int label = data[pos++];
                    List<byte[]> blocks = ReadSubBlocks(data, ref pos);
                    // Example: a first sub-block {0x09, 0x0A, 0x00, 0x05} gives disposal (0x09 >>
                    // 2) & 7 = 2, no user input, a delay of 10 hundredths and, since bit 0 is set,
                    // transparent index 5.
                    if (label == 0xF9 && blocks.Count > 0 && blocks[0].Length >= 4)
                    {
                        byte[] gce = blocks[0];
                        disposal = (gce[0] >> 2) & 7;
                        userInput = (gce[0] & 2) != 0;
                        delay = gce[1] | (gce[2] << 8);
                        transparentIndex = (gce[0] & 1) != 0 ? gce[3] : -1;
                    }
                    else if (label == 0xFE)
                    {
                        // Text from every comment sub-block before an image is joined without
                        // separators.
                        foreach (byte[] text in blocks)
                        {
                            comment.Append(Encoding.UTF8.GetString(text));
                        }
                    }
                    else if (label == 0xFF && blocks.Count > 1 && blocks[0].Length == 11 &&
                        Encoding.ASCII.GetString(blocks[0], 0, 8) == "NETSCAPE" &&
                        blocks[1].Length >= 3 && blocks[1][0] == 1)
                    {
                        // The second sub-block holds ID 1 and a little-endian count; {1, 0, 0}
                        // gives 0, meaning loop forever. A later NETSCAPE block replaces an
                        // earlier one.
                        NetscapeExtension = new NetscapeExtension(blocks[1][1] | (blocks[1][2] << 8));
                    }
                    continue;
                }
                // All nine descriptor bytes must be present, because ReadShort does no bounds
                // checks.
                if (block != 0x2C || pos + 9 > data.Length)
                {
                    break;
                }

                Point position = new Point(ReadShort(data, pos), ReadShort(data, pos + 2));
                int width = ReadShort(data, pos + 4), height = ReadShort(data, pos + 6);
                int flags = data[pos + 8];
                pos += 9;
                // Bit 0x80 selects a local table over the global one.
                Color[] table = (flags & 0x80) != 0 ? ReadTable(data, ref pos, flags & 7) : globalTable;
                if (table == null)
                {
                    // With no table at all, black and white stand in so that indices 0 and 1 still
                    // have colours.
                    table = new Color[] { Color.FromArgb(255, 0, 0, 0), Color.FromArgb(255, 255, 255, 255) };
                }
                // A missing code size byte gives 0, for which Lzw.Decode returns all-zero indices.
                int minCodeSize = pos < data.Length ? data[pos++] : 0;
                // Moves pos past the image's sub-blocks and terminator and returns exactly width *
                // height indices.
                byte[] indices = Lzw.Decode(data, ref pos, minCodeSize, width * height);
                if ((flags & 0x40) != 0)
                {
                    indices = Deinterlace(indices, width, height);
                }

                GifFrame frame = new GifFrame(ImageData.CreateIndexed(width, height, indices, table), true);
                frame.Delay = delay;
                frame.DisposalMethod = (DisposalMethod)disposal;
                frame.ExpectsUserInput = userInput;
                // An index beyond the table gives Color.Empty, meaning no transparent colour.
                frame.TransparentColour = transparentIndex >= 0 && transparentIndex < table.Length ? table[transparentIndex] : Color.Empty;
                frame.Position = position;
                frame.Comment = comment.Length > 0 ? comment.ToString() : null;
                Frames.Add(frame);

                // Resetting makes each graphic control extension and comment apply to the next
                // image only.
                delay = 0;
                disposal = 0;
                transparentIndex = -1;
                userInput = false;
                comment.Length = 0;
            }
        }

        /// <summary>
        /// Rows are stored in four passes: every 8th row from 0, every 8th from 4, every 4th from
        /// 2, then every 2nd from 1. For height 5, stored rows 0 to 4 land on y = 0, 4, 2, 1, 3;
        /// each y is visited once.
        /// </summary>
        private static byte[] Deinterlace(byte[] indices, int width, int height)
        {
            byte[] result = new byte[indices.Length];
            int row = 0;
            int[] starts = { 0, 4, 2, 1 };
            int[] steps = { 8, 8, 4, 2 };
            for (int pass = 0; pass < 4; pass++)
            {
                for (int y = starts[pass]; y < height; y += steps[pass])
                {
                    Array.Copy(indices, row * width, result, y * width, width);
                    row++;
                }
            }
            return result;
        }

        /// <summary>
        /// 2 &lt;&lt; sizeBits is 2^(sizeBits+1), so sizeBits 7 reads 256 colours from 768 bytes.
        /// Entries past the end of the data become opaque black while pos still advances, which
        /// ends the block loop.
        /// </summary>
        private static Color[] ReadTable(byte[] data, ref int pos, int sizeBits)
        {
            Color[] table = new Color[2 << sizeBits];
            for (int i = 0; i < table.Length; i++, pos += 3)
            {
                table[i] = pos + 2 < data.Length ? Color.FromArgb(255, data[pos], data[pos + 1], data[pos + 2]) : Color.FromArgb(255, 0, 0, 0);
            }
            return table;
        }

        /// <summary>
        /// Each sub-block is a length byte and then that many bytes. A zero length ends the list
        /// and is consumed, and a block cut short is clipped to what remains.
        /// </summary>
        private static List<byte[]> ReadSubBlocks(byte[] data, ref int pos)
        {
            List<byte[]> blocks = new List<byte[]>();
            while (pos < data.Length)
            {
                int size = data[pos++];
                if (size == 0)
                {
                    break;
                }
                size = Math.Min(size, data.Length - pos);
                byte[] block = new byte[size];
                Array.Copy(data, pos, block, 0, size);
                blocks.Add(block);
                pos += size;
            }
            return blocks;
        }

        /// <summary>
        /// Little-endian 16-bit value; the caller must keep pos + 1 inside data.
        /// </summary>
        private static int ReadShort(byte[] data, int pos)
        {
            return data[pos] | (data[pos + 1] << 8);
        }
    }
}
