using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;

namespace gifengine
{
    /// <summary>
    /// Writes frames as a GIF89a file to OutputStream. The frames are compressed as they are added;
    /// Finish writes the header, the global colour table, the looping block and the frames.
    /// </summary>
    public class AnimatedGifEncoder
    {
        private readonly MemoryStream _frameData = new MemoryStream();
        private readonly List<Color> _globalTable = new List<Color>();
        private readonly Dictionary<int, int> _globalIndex = new Dictionary<int, int>();
        private Size _screenSize = Size.Empty;

        public AnimatedGifEncoder()
        {
            RepeatCount = 0;
            ColourTableStrategy = ColourTableStrategy.Global;
        }

        /// <summary>
        /// 0 = loop forever, n = repeat n times, -1 = play once (no looping block)
        /// </summary>
        public int RepeatCount { get; set; }

        /// <summary>
        /// Global: one global colour table, begun from the first frame; a later frame whose colours
        /// no longer fit in it gets its own table. Local: every frame has its own table.
        /// </summary>
        public ColourTableStrategy ColourTableStrategy { get; set; }

        public Stream OutputStream { get; set; }

        /// <summary>
        /// Compresses the frame's image. An 8-bit indexed image keeps its palette; other images are
        /// quantized to at most 256 colours, keeping TransparentColour exact.
        /// </summary>
        public void AddFrame(GifFrame frame)
        {
            Image image = frame.Image;
            if (image == null)
            {
                throw new ArgumentException("The frame has no image");
            }
            try
            {
                int width = image.Width, height = image.Height;
                bool transparent = !frame.TransparentColour.IsEmpty;
                int transparentRgb = frame.TransparentColour.ToArgb() & 0xFFFFFF;
                Color[] palette;
                byte[] indices;
                if (ImageData.IsIndexed(image))
                {
                    indices = ImageData.ReadIndexed(image, out palette);
                }
                else
                {
                    // GIF has no partial transparency: colours are compared on red, green and blue.
                    int[] pixels = ImageData.ReadArgb(image);
                    for (int i = 0; i < pixels.Length; i++) pixels[i] |= unchecked((int)0xFF000000);
                    int? keep = transparent ? (int?)(transparentRgb | unchecked((int)0xFF000000)) : null;
                    indices = animatedgifrecorder.Octree.Quantize(pixels, 256, keep, out palette);
                }
                if (palette.Length == 0)
                {
                    palette = new Color[] { Color.Black };
                }

                bool[] used = new bool[256];
                foreach (byte index in indices) used[index] = true;
                int transparentIndex = -1;
                for (int i = 0; transparent && i < palette.Length; i++)
                {
                    if (used[i] && (palette[i].ToArgb() & 0xFFFFFF) == transparentRgb)
                    {
                        transparentIndex = i;
                        break;
                    }
                }

                Color[] localTable = palette;
                if (ColourTableStrategy == ColourTableStrategy.Global && MapToGlobalTable(palette, used, indices, ref transparentIndex))
                {
                    localTable = null;
                }

                // The logical screen is the first frame's; it grows only to hold a later frame reaching
                // past it, which some decoders (libgdiplus) refuse.
                _screenSize = new Size(Math.Max(_screenSize.Width, frame.Position.X + width), Math.Max(_screenSize.Height, frame.Position.Y + height));
                WriteFrame(frame, width, height, indices, localTable, transparentIndex);
            }
            finally
            {
                frame.ReleaseOwnImage();
            }
        }

        /// <summary>
        /// Writes the GIF to OutputStream; a seekable stream is left at its start so the GIF can be read back.
        /// </summary>
        public void Finish()
        {
            Stream output = OutputStream;
            if (output == null)
            {
                throw new InvalidOperationException("OutputStream is not set");
            }
            WriteBytes(output, Encoding.ASCII.GetBytes("GIF89a"));
            WriteShort(output, _screenSize.Width);
            WriteShort(output, _screenSize.Height);
            int tableBits = TableBits(_globalTable.Count);
            output.WriteByte((byte)(_globalTable.Count > 0 ? 0xF0 | (tableBits - 1) : 0x70));
            output.WriteByte(0); // background colour index
            output.WriteByte(0); // pixel aspect ratio
            if (_globalTable.Count > 0)
            {
                WriteTable(output, _globalTable.ToArray(), tableBits);
            }
            if (RepeatCount >= 0)
            {
                output.WriteByte(0x21);
                output.WriteByte(0xFF);
                output.WriteByte(11);
                WriteBytes(output, Encoding.ASCII.GetBytes("NETSCAPE2.0"));
                output.WriteByte(3);
                output.WriteByte(1);
                WriteShort(output, Math.Min(RepeatCount, 0xFFFF));
                output.WriteByte(0);
            }
            _frameData.WriteTo(output);
            output.WriteByte(0x3B);
            output.Flush();
            if (output.CanSeek)
            {
                output.Position = 0;
            }
        }

        /// <summary>
        /// Puts the frame's used colours into the global table when they fit, and turns its indices into global ones
        /// </summary>
        private bool MapToGlobalTable(Color[] palette, bool[] used, byte[] indices, ref int transparentIndex)
        {
            int[] map = new int[256];
            List<int> added = new List<int>();
            for (int i = 0; i < palette.Length; i++)
            {
                if (!used[i]) continue;
                int rgb = palette[i].ToArgb() & 0xFFFFFF;
                int index;
                if (!_globalIndex.TryGetValue(rgb, out index))
                {
                    index = added.IndexOf(rgb);
                    if (index < 0)
                    {
                        added.Add(rgb);
                        index = added.Count - 1;
                    }
                    index += _globalTable.Count;
                }
                map[i] = index;
            }
            if (_globalTable.Count + added.Count > 256)
            {
                return false;
            }
            foreach (int rgb in added)
            {
                _globalIndex[rgb] = _globalTable.Count;
                _globalTable.Add(Color.FromArgb(255, Color.FromArgb(rgb)));
            }
            for (int i = 0; i < indices.Length; i++)
            {
                indices[i] = (byte)map[indices[i]];
            }
            if (transparentIndex >= 0)
            {
                transparentIndex = map[transparentIndex];
            }
            return true;
        }

        private void WriteFrame(GifFrame frame, int width, int height, byte[] indices, Color[] localTable, int transparentIndex)
        {
            Stream output = _frameData;
            if (!string.IsNullOrEmpty(frame.Comment))
            {
                output.WriteByte(0x21);
                output.WriteByte(0xFE);
                byte[] text = Encoding.UTF8.GetBytes(frame.Comment);
                for (int offset = 0; offset < text.Length; offset += 255)
                {
                    int size = Math.Min(255, text.Length - offset);
                    output.WriteByte((byte)size);
                    output.Write(text, offset, size);
                }
                output.WriteByte(0);
            }

            // Graphic control extension
            output.WriteByte(0x21);
            output.WriteByte(0xF9);
            output.WriteByte(4);
            output.WriteByte((byte)((((int)frame.DisposalMethod & 7) << 2) | (frame.ExpectsUserInput ? 2 : 0) | (transparentIndex >= 0 ? 1 : 0)));
            WriteShort(output, Math.Max(0, Math.Min(frame.Delay, 0xFFFF)));
            output.WriteByte((byte)Math.Max(transparentIndex, 0));
            output.WriteByte(0);

            // Image descriptor
            output.WriteByte(0x2C);
            WriteShort(output, frame.Position.X);
            WriteShort(output, frame.Position.Y);
            WriteShort(output, width);
            WriteShort(output, height);
            int tableBits;
            if (localTable != null)
            {
                tableBits = TableBits(localTable.Length);
                output.WriteByte((byte)(0x80 | (tableBits - 1)));
                WriteTable(output, localTable, tableBits);
            }
            else
            {
                output.WriteByte(0);
                // The global table only grows, so the indices already given stay below its current size.
                tableBits = TableBits(_globalTable.Count);
            }
            Lzw.Encode(output, indices, Math.Max(2, tableBits));
        }

        private static int TableBits(int count)
        {
            int bits = 1;
            while ((1 << bits) < count) bits++;
            return bits;
        }

        private static void WriteTable(Stream output, Color[] table, int bits)
        {
            for (int i = 0; i < (1 << bits); i++)
            {
                Color colour = i < table.Length ? table[i] : Color.Black;
                output.WriteByte(colour.R);
                output.WriteByte(colour.G);
                output.WriteByte(colour.B);
            }
        }

        private static void WriteShort(Stream output, int value)
        {
            output.WriteByte((byte)(value & 0xFF));
            output.WriteByte((byte)((value >> 8) & 0xFF));
        }

        private static void WriteBytes(Stream output, byte[] bytes)
        {
            output.Write(bytes, 0, bytes.Length);
        }
    }
}
