using System;
using System.Collections.Generic;

namespace gifengine
{
    public class NetscapeExtension
    {
        public int LoopCount { get; private set; }
    }

    public class GifDecoder : GifComponent
    {
        // SKELETON: bodies to be written (issue 3)
        public GifDecoder(string fileName) { throw new NotImplementedException(); }
        public List<GifFrame> Frames { get; private set; }
        public NetscapeExtension NetscapeExtension { get; private set; }
    }
}
