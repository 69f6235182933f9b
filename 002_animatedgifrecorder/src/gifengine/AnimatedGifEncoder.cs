using System;
using System.IO;

namespace gifengine
{
    public class AnimatedGifEncoder
    {
        // SKELETON: bodies to be written (issue 3)
        public int RepeatCount { get; set; }
        public ColourTableStrategy ColourTableStrategy { get; set; }
        public Stream OutputStream { get; set; }
        public void AddFrame(GifFrame frame) { throw new NotImplementedException(); }
        public void Finish() { throw new NotImplementedException(); }
    }
}
