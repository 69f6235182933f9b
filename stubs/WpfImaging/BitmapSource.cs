// Stand-in for WPF's System.Windows.Media.Imaging (PresentationCore.dll), which Mono does not have:
// BitmapSource, BitmapFrame, BitmapCreateOptions and BitmapCacheOption, the members the editor calls.
// A frame holds its own pixels as 32-bit ARGB (the transparent palette entry has alpha 0).
using System;

namespace System.Windows.Media.Imaging
{
    public enum BitmapCreateOptions
    {
        PreservePixelFormat = 1
    }

    public enum BitmapCacheOption
    {
        None = 2
    }

    public abstract class BitmapSource
    {
        public abstract int PixelWidth { get; }
        public abstract int PixelHeight { get; }
    }

    public class BitmapFrame : BitmapSource
    {
        private readonly int _width;
        private readonly int _height;

        internal BitmapFrame(int width, int height, int[] pixels)
        {
            _width = width;
            _height = height;
            Pixels = pixels;
        }

        // Row-major ARGB values, PixelWidth * PixelHeight of them.
        internal int[] Pixels { get; private set; }

        public override int PixelWidth { get { return _width; } }
        public override int PixelHeight { get { return _height; } }
    }
}
