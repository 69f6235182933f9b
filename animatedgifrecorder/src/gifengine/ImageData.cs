/*
 * Moves pixels between System.Drawing bitmaps and flat row-major arrays, either one palette-index
 * byte or one 32-bit ARGB int per pixel. Each method locks the bitmap and copies one row at a time
 * from Scan0 + y * Stride, because rows are padded to Stride and may run bottom-up; it unlocks in
 * a finally block. ReadArgb uses ReadIndexed for indexed formats and otherwise lets GDI+ convert
 * to 32bpp ARGB. CreateIndexed writes indices into a new 8bpp bitmap and then calls SetPalette to
 * give it exactly the caller's colours.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;

namespace gifengine
{
    /// <summary>
    /// Pixel access shared by the encoder, the decoder and the quantizers
    /// </summary>
    internal static class ImageData
    {
        /// <summary>
        /// Only these three formats count as indexed; every other format takes the ARGB conversion
        /// path in ReadArgb.
        /// </summary>
        internal static bool IsIndexed(Image image)
        {
            return image.PixelFormat == PixelFormat.Format8bppIndexed ||
                image.PixelFormat == PixelFormat.Format4bppIndexed ||
                image.PixelFormat == PixelFormat.Format1bppIndexed;
        }

        /// <summary>
        /// Palette indices (one byte a pixel) and palette of a 1, 4 or 8 bit indexed image
        /// </summary>
        internal static byte[] ReadIndexed(Image image, out Color[] palette)
        {
            // The cast throws for an Image that is not a Bitmap. Any bit depth other than 8 or 4
            // is unpacked as 1-bit.
            Bitmap bitmap = (Bitmap)image;
            int width = bitmap.Width, height = bitmap.Height;
            int bits = Image.GetPixelFormatSize(bitmap.PixelFormat);
            // The palette may have fewer entries than the indices reach, so callers must
            // range-check, as ReadArgb does.
            palette = bitmap.Palette.Entries;
            byte[] indices = new byte[width * height];
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, bitmap.PixelFormat);
            try
            {
                // The buffer holds a full padded row; Math.Abs is needed because Stride is
                // negative for bottom-up bitmaps.
                byte[] row = new byte[Math.Abs(data.Stride)];
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), row, 0, row.Length);
                    int offset = y * width;
                    for (int x = 0; x < width; x++)
                    {
                        if (bits == 8)
                        {
                            indices[offset + x] = row[x];
                        }
                        else if (bits == 4)
                        {
                            // Two pixels per byte, high nibble first: x = 3 reads the low nibble
                            // of row[1].
                            indices[offset + x] = (byte)((x & 1) == 0 ? row[x >> 1] >> 4 : row[x >> 1] & 0x0F);
                        }
                        else
                        {
                            // Eight pixels per byte, most significant bit first: x = 10 reads bit
                            // 5 of row[1].
                            indices[offset + x] = (byte)((row[x >> 3] >> (7 - (x & 7))) & 1);
                        }
                    }
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return indices;
        }

        /// <summary>
        /// Pixels of any image as 32-bit ARGB values, row by row
        /// </summary>
        internal static int[] ReadArgb(Image image)
        {
            int width = image.Width, height = image.Height;
            int[] pixels = new int[width * height];
            if (IsIndexed(image))
            {
                Color[] palette;
                byte[] indices = ReadIndexed(image, out palette);
                for (int i = 0; i < pixels.Length; i++)
                {
                    // An index beyond the palette becomes opaque black.
                    pixels[i] = indices[i] < palette.Length ? palette[indices[i]].ToArgb() : unchecked((int)0xFF000000);
                }
                return pixels;
            }
            // Other Image types are drawn into a temporary Bitmap that is disposed below. A Bitmap
            // passed in is read directly and left to the caller.
            Bitmap bitmap = image as Bitmap;
            bool copied = bitmap == null;
            if (copied)
            {
                bitmap = new Bitmap(image);
            }
            try
            {
                // Asking for Format32bppArgb makes GDI+ convert any source format, so each locked
                // row holds width ints.
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        // Copies width ints per row, skipping any Stride padding.
                        Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), pixels, y * width, width);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
            }
            finally
            {
                if (copied)
                {
                    bitmap.Dispose();
                }
            }
            return pixels;
        }

        /// <summary>
        /// An 8-bit indexed bitmap made of palette indices and a palette of exactly palette.Length entries
        /// </summary>
        internal static Bitmap CreateIndexed(int width, int height, byte[] indices, Color[] palette)
        {
            // A Bitmap cannot have a zero dimension, so an empty image becomes 1x1 and its pixel
            // copy is skipped, leaving index 0.
            Bitmap bitmap = new Bitmap(Math.Max(width, 1), Math.Max(height, 1), PixelFormat.Format8bppIndexed);
            if (width > 0 && height > 0)
            {
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
                try
                {
                    for (int y = 0; y < height; y++)
                    {
                        // Copies width bytes of each row, so indices must hold at least width *
                        // height bytes.
                        Marshal.Copy(indices, y * width, new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), width);
                    }
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }
            }
            SetPalette(bitmap, palette);
            return bitmap;
        }

        /// <summary>
        /// Gives the bitmap a palette of exactly the given colours
        /// </summary>
        internal static void SetPalette(Bitmap bitmap, Color[] colors)
        {
            ColorPalette palette;
            try
            {
                // ColorPalette has no public constructor; its internal one takes the number of entries.
                palette = (ColorPalette)Activator.CreateInstance(typeof(ColorPalette), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { colors.Length }, null);
            }
            catch (MissingMethodException)
            {
                // The fallback keeps the bitmap's own palette size, and the loop below fills all
                // of its entries.
                palette = bitmap.Palette;
            }
            Color[] target = palette.Entries;
            for (int i = 0; i < target.Length; i++)
            {
                // Surplus entries repeat the last colour: 3 colours in a 256-entry palette fill
                // entries 3 to 255 with colors[2]. With no colours, every entry is black.
                target[i] = colors.Length == 0 ? Color.FromArgb(255, 0, 0, 0) : colors[Math.Min(i, colors.Length - 1)];
            }
            // The getter hands out a copy, so the edited palette takes effect only once it is
            // assigned back.
            bitmap.Palette = palette;
        }
    }
}
