// Stand-in for WPF's BitmapEncoder and TiffBitmapEncoder (PresentationCore.dll), which Mono does not have.
// The frame is written as a 32-bit ARGB TIFF through System.Drawing (libgdiplus writes no indexed and
// no multi-page TIFF).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapEncoder
    {
        private readonly List<BitmapFrame> _frames = new List<BitmapFrame>();

        public IList<BitmapFrame> Frames { get { return _frames; } }

        public abstract void Save(Stream stream);

        internal static Bitmap ToBitmap(BitmapFrame frame)
        {
            Bitmap bitmap = new Bitmap(frame.PixelWidth, frame.PixelHeight, PixelFormat.Format32bppArgb);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, frame.PixelWidth, frame.PixelHeight), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (int y = 0; y < frame.PixelHeight; y++)
                Marshal.Copy(frame.Pixels, y * frame.PixelWidth, data.Scan0 + y * data.Stride, frame.PixelWidth);
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }

    public sealed class TiffBitmapEncoder : BitmapEncoder
    {
        public override void Save(Stream stream)
        {
            if (Frames.Count == 0)
                throw new InvalidOperationException("Cannot save: the encoder has no frames.");

            // libgdiplus cannot add pages to a TIFF (SaveAdd is not implemented), so one frame is written;
            // the editor's callers add exactly one.
            if (Frames.Count > 1)
                throw new NotSupportedException("Only one frame can be written to a TIFF here.");
            using (Bitmap page = ToBitmap(Frames[0]))
                page.Save(stream, ImageFormat.Tiff);
        }
    }
}
