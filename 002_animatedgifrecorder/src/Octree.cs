using System;
using System.Drawing;

namespace animatedgifrecorder
{
    internal enum QuantizerType
    {
        Wu,
        Octree
    }

    internal static class Octree
    {
        // SKELETON: to be written (issue 3)
        internal static Bitmap QuantizeImage(Bitmap image, int colors) { throw new NotImplementedException(); }
    }
}
