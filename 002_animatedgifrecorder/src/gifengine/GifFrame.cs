using System;
using System.Drawing;

namespace gifengine
{
    public enum DisposalMethod
    {
        NoDisposalOrUnspecified = 0,
        NotSpecified = 0,
        DoNotDispose = 1,
        RestoreToBackgroundColor = 2,
        RestoreBackground = 2,
        RestoreToPrevious = 3,
        Replace = 3
    }

    public enum ColourTableStrategy
    {
        Global,
        Local
    }

    public class GifComponent : IDisposable
    {
        public virtual void Dispose()
        {
        }
    }

    public class FrameImageInfo
    {
        public FrameImageInfo(string imageFile, Size size)
        {
            ImageFile = imageFile;
            ImageSize = size;
        }

        public string ImageFile { get; private set; }

        public Size ImageSize { get; private set; }
    }

    public class GifFrame : GifComponent
    {
        // SKELETON: bodies to be written (issue 3)
        public GifFrame(Image image) { throw new NotImplementedException(); }
        public GifFrame(FrameImageInfo imageInfo) { throw new NotImplementedException(); }
        public Image Image { get { throw new NotImplementedException(); } }
        public FrameImageInfo ImageInfo { get; protected set; }
        public int Delay { get; set; }
        public DisposalMethod DisposalMethod { get; set; }
        public Color TransparentColour { get; set; }
        public bool ExpectsUserInput { get; set; }
        public Point Position { get; set; }
        public string Comment { get; set; }
        public void DisposeImage() { throw new NotImplementedException(); }
    }
}
