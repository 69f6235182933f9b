using System;
using System.Drawing;
using System.IO;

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
        private Image _image;
        // True when the frame loaded or decoded the image itself and so must release it.
        private bool _ownsImage;

        /// <summary>
        /// A frame holding an image the caller keeps (released by DisposeImage).
        /// </summary>
        public GifFrame(Image image)
        {
            _image = image;
            Delay = 10;
        }

        /// <summary>
        /// A frame whose image lives in a picture file; the file is read each time the frame is encoded.
        /// </summary>
        public GifFrame(FrameImageInfo imageInfo)
        {
            ImageInfo = imageInfo;
            Delay = 10;
        }

        internal GifFrame(Image image, bool ownsImage) : this(image)
        {
            _ownsImage = ownsImage;
        }

        /// <summary>
        /// The frame's image; for a frame built from a FrameImageInfo it is read from ImageInfo.ImageFile.
        /// </summary>
        public Image Image
        {
            get
            {
                if (_image == null && ImageInfo != null && !string.IsNullOrEmpty(ImageInfo.ImageFile))
                {
                    // Read through a memory copy so the file stays free for others to overwrite.
                    _image = new Bitmap(new MemoryStream(File.ReadAllBytes(ImageInfo.ImageFile)));
                    _ownsImage = true;
                }
                return _image;
            }
        }

        public FrameImageInfo ImageInfo { get; protected set; }

        /// <summary>
        /// Delay before the next frame, in hundredths of a second.
        /// </summary>
        public int Delay { get; set; }

        public DisposalMethod DisposalMethod { get; set; }

        /// <summary>
        /// Colour shown as transparent; Color.Empty when the frame has none.
        /// </summary>
        public Color TransparentColour { get; set; }

        public bool ExpectsUserInput { get; set; }

        /// <summary>
        /// Offset of the image on the logical screen.
        /// </summary>
        public Point Position { get; set; }

        public string Comment { get; set; }

        /// <summary>
        /// Releases the frame's image.
        /// </summary>
        public void DisposeImage()
        {
            if (_image != null)
            {
                _image.Dispose();
                _image = null;
            }
            _ownsImage = false;
        }

        /// <summary>
        /// Releases an image the frame read or decoded itself; one the caller handed in stays with the caller.
        /// </summary>
        internal void ReleaseOwnImage()
        {
            if (_ownsImage)
            {
                DisposeImage();
            }
        }

        public override void Dispose()
        {
            ReleaseOwnImage();
            base.Dispose();
        }
    }
}
