/*
 * Round-trips animated GIFs through the gifengine encoder and checks them with both the library's
 * own GifDecoder and System.Drawing. Small helpers paint bitmaps pixel by pixel from colour
 * functions, encode a list of GifFrame objects into a temporary folder with a chosen colour-table
 * strategy and repeat count, and compare decoded pixels against the same functions. The tests
 * cover frame metadata (delay, disposal, position, comment, user input, transparency), the looping
 * block, global versus local colour tables, and the Octree quantizer keeping the transparent
 * colour. Each test instance gets its own folder, which the constructor creates and Dispose
 * deletes with its contents.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using gifengine;
using Xunit;

public class GifEngineTests : IDisposable
{
    /// <summary>
    /// The application's configured transparent colour: Sprite paints it, and AssertPixels treats
    /// it as the see-through value when a background function is given.
    /// </summary>
    static readonly Color Key = animatedgifrecorder.AppSettings.TransparentColor;
    /// <summary>
    /// A new GUID per test instance, so separate tests and runs write into separate folders.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "gifengine-" + Guid.NewGuid().ToString("N"));

    public GifEngineTests()
    {
        Directory.CreateDirectory(_dir);
    }

    public void Dispose()
    {
        // The recursive delete removes every file a test wrote into the folder.
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Calls the colour function once for every (x, y) of a 32-bit ARGB bitmap; the caller owns the
    /// result and disposes it.
    /// </summary>
    static Bitmap Paint(int width, int height, Func<int, int, Color> colour)
    {
        Bitmap bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
                bitmap.SetPixel(x, y, colour(x, y));
        return bitmap;
    }

    /// <summary>
    /// Splits a 24x16 picture into four 12x8 blocks: red top left, green bottom left, blue top
    /// right, white bottom right. Example: (12, 7) is blue and (11, 8) is green.
    /// </summary>
    static Color Quadrants(int x, int y)
    {
        return x < 12 ? (y < 8 ? Color.FromArgb(255, 200, 0, 0) : Color.FromArgb(255, 0, 160, 0)) : (y < 8 ? Color.FromArgb(255, 0, 0, 255) : Color.FromArgb(255, 255, 255, 255));
    }

    /// <summary>
    /// On the 8x6 sprite, columns 0-3 are the key and columns 4-7 are one opaque yellow.
    /// </summary>
    static Color Sprite(int x, int y)
    {
        return x < 4 ? Key : Color.FromArgb(255, 250, 220, 10);
    }

    /// <summary>
    /// The colour changes from pixel to pixel, so the frame needs many palette entries. For
    /// example, (10, 3) gives (40, 15, 30), and at (70, 0) red wraps to 280 % 256 = 24.
    /// </summary>
    static Color Gradient(int x, int y)
    {
        return Color.FromArgb(255, x * 4 % 256, y * 5 % 256, (x * y) % 256);
    }

    /// <summary>
    /// Writes the frames in argument order into a new file under the test folder and returns its
    /// path. Finish runs inside the using block, so it writes to the stream before the stream is
    /// closed.
    /// </summary>
    string Encode(string name, ColourTableStrategy strategy, int repeat, params GifFrame[] frames)
    {
        string file = Path.Combine(_dir, name);
        using (FileStream stream = new FileStream(file, FileMode.Create))
        {
            AnimatedGifEncoder encoder = new AnimatedGifEncoder();
            encoder.RepeatCount = repeat;
            encoder.ColourTableStrategy = strategy;
            encoder.OutputStream = stream;
            foreach (GifFrame frame in frames)
            {
                encoder.AddFrame(frame);
            }
            encoder.Finish();
        }
        return file;
    }

    // behind: what shows through the transparent colour (null: the colour itself is expected).
    static void AssertPixels(Bitmap image, Point offset, int width, int height, Func<int, int, Color> colour, Func<int, int, Color> behind = null)
    {
        // Compares each pixel of the width x height block at offset against colour(x, y), with x
        // and y relative to the block. When behind is given, pixels that should be the key expect
        // behind at the absolute image position instead. Colours are compared as ARGB integers
        // because Color equality also compares the colour's name.
        for (int y = 0; y < height; y++)
            for (int x = 0; x < width; x++)
            {
                Color expected = colour(x, y);
                if (behind != null && expected == Key)
                    expected = behind(offset.X + x, offset.Y + y);
                Assert.Equal(expected.ToArgb(), image.GetPixel(offset.X + x, offset.Y + y).ToArgb());
            }
    }

    /// <summary>
    /// Builds three frames in three ways: from a PNG file, from a bitmap with a transparent key and
    /// an offset, and from an already 8bpp-indexed bitmap. It encodes them with a global table and
    /// three loops, then reads them back field by field and pixel by pixel.
    /// </summary>
    [Fact]
    public void EncodedFramesReadBackByDecoderAndSystemDrawing()
    {
        // Frame 1 lives in a picture file, as the editor's frames do.
        string picture = Path.Combine(_dir, "frame1.png");
        using (Bitmap b = Paint(24, 16, Quadrants)) b.Save(picture, ImageFormat.Png);
        GifFrame first = new GifFrame(new FrameImageInfo(picture, new Size(24, 16)));
        first.DisposalMethod = DisposalMethod.DoNotDispose;
        first.Delay = 10;

        GifFrame sprite = new GifFrame(Paint(8, 6, Sprite));
        sprite.Position = new Point(10, 5);
        sprite.TransparentColour = Key;
        sprite.DisposalMethod = DisposalMethod.RestoreBackground;
        sprite.Delay = 25;
        sprite.ExpectsUserInput = true;
        sprite.Comment = "Субтитры: привет";

        Bitmap indexed;
        // Quantizing beforehand to at most 64 colours gives an 8bpp indexed frame. The checks
        // below expect its exact pixels back, using indexed.GetPixel as the colour function.
        using (Bitmap b = Paint(24, 16, Gradient)) indexed = animatedgifrecorder.Octree.QuantizeImage(b, 64);
        GifFrame third = new GifFrame(indexed);
        third.DisposalMethod = DisposalMethod.Replace;
        third.Delay = 50;

        string file = Encode("anim.gif", ColourTableStrategy.Global, 3, first, sprite, third);

        using (GifDecoder decoder = new GifDecoder(file))
        {
            Assert.Equal(3, decoder.Frames.Count);
            Assert.Equal(3, decoder.NetscapeExtension.LoopCount);
            Assert.Equal(new[] { 10, 25, 50 }, decoder.Frames.ConvertAll(f => f.Delay).ToArray());
            // The encoder's disposal names map to the decoder's: DoNotDispose stays the same,
            // RestoreBackground reads back as RestoreToBackgroundColor, and Replace reads back as
            // RestoreToPrevious.
            Assert.Equal(new[] { DisposalMethod.DoNotDispose, DisposalMethod.RestoreToBackgroundColor, DisposalMethod.RestoreToPrevious },
                decoder.Frames.ConvertAll(f => f.DisposalMethod).ToArray());
            Assert.Equal(new Point(10, 5), decoder.Frames[1].Position);
            Assert.True(decoder.Frames[1].ExpectsUserInput);
            Assert.False(decoder.Frames[0].ExpectsUserInput);
            Assert.Equal("Субтитры: привет", decoder.Frames[1].Comment);
            Assert.Null(decoder.Frames[0].Comment);
            // Only the sprite has a transparent colour; the first frame reads back Color.Empty.
            Assert.Equal(Key, decoder.Frames[1].TransparentColour);
            Assert.True(decoder.Frames[0].TransparentColour.IsEmpty);
            AssertPixels((Bitmap)decoder.Frames[0].Image, Point.Empty, 24, 16, Quadrants);
            AssertPixels((Bitmap)decoder.Frames[1].Image, Point.Empty, 8, 6, Sprite);
            // A decoded frame image keeps the frame's own 8x6 size, not the 24x16 logical screen.
            Assert.Equal(new Size(8, 6), decoder.Frames[1].Image.Size);
            AssertPixels((Bitmap)decoder.Frames[2].Image, Point.Empty, 24, 16, indexed.GetPixel);
        }

        // System.Drawing composites each selected frame onto the 24x16 logical screen, unlike the
        // per-frame images from the decoder.
        using (Bitmap gif = new Bitmap(file))
        {
            Assert.Equal(new Size(24, 16), gif.Size);
            Assert.Equal(3, gif.GetFrameCount(FrameDimension.Time));
            int[] delays = { 10, 25, 50 };
            for (int i = 0; i < 3; i++)
            {
                gif.SelectActiveFrame(FrameDimension.Time, i);
                // The property item read for each frame holds its delay as a little-endian Int32,
                // which must equal the encoded value.
                Assert.Equal(delays[i], BitConverter.ToInt32(gif.GetPropertyItem(0x5100).Value, 0));
            }
            gif.SelectActiveFrame(FrameDimension.Time, 0);
            AssertPixels(gif, Point.Empty, 24, 16, Quadrants);
            gif.SelectActiveFrame(FrameDimension.Time, 1);
            // libgdiplus draws a frame over the one before when that one is not disposed.
            AssertPixels(gif, new Point(10, 5), 8, 6, Sprite, Quadrants);
            gif.SelectActiveFrame(FrameDimension.Time, 2);
            // The third frame covers the whole screen, so the composite is just the indexed
            // picture.
            AssertPixels(gif, Point.Empty, 24, 16, indexed.GetPixel);
        }
        sprite.DisposeImage();
        third.DisposeImage();

        // RepeatCount -1 writes no looping block.
        using (GifFrame again = new GifFrame(new FrameImageInfo(picture, new Size(24, 16))))
        using (GifDecoder decoder = new GifDecoder(Encode("once.gif", ColourTableStrategy.Global, -1, again)))
        {
            // Without a looping block, the decoder exposes no Netscape extension at all, rather
            // than a loop count of zero.
            Assert.Null(decoder.NetscapeExtension);
        }
    }

    /// <summary>
    /// Encodes the same three frames twice, once with one global table and once with local tables.
    /// It checks that both files read back pixel-exact through both decoders, then inspects the raw
    /// bytes.
    /// </summary>
    [Fact]
    public void ColourTableStrategies()
    {
        // 256 colours in a scrambled order: with the first frame's colours they overflow one table.
        Func<int, int, Color> noise = (x, y) =>
        {
            // Example: (1, 0) gives i = 37 and the colour (37, 218, 3). Each i gives a distinct
            // colour, and none of them equals a quadrant colour.
            int i = (x * 37 + y * 101 + x * y) % 256;
            return Color.FromArgb(255, i, 255 - i, (i * 7) % 256);
        };
        Func<int, int, Color>[] pictures = { Quadrants, Quadrants, noise };
        string[] files = new string[2];
        // Pass s = 0 writes the global-table file and s = 1 the local-table file; files keeps both
        // for the size comparison after the loop.
        for (int s = 0; s < 2; s++)
        {
            GifFrame[] frames = new GifFrame[pictures.Length];
            for (int i = 0; i < frames.Length; i++)
            {
                // 24x16 for the first two; the third is big enough for the code table to fill and restart,
                // and the logical screen grows to hold it.
                frames[i] = new GifFrame(i < 2 ? Paint(24, 16, pictures[i]) : Paint(200, 120, noise));
            }
            files[s] = Encode("table" + s + ".gif", s == 0 ? ColourTableStrategy.Global : ColourTableStrategy.Local, 0, frames);
            // The images are released once Encode returns, because the checks below read only the
            // written file.
            foreach (GifFrame frame in frames) frame.DisposeImage();

            using (GifDecoder decoder = new GifDecoder(files[s]))
            using (Bitmap gif = new Bitmap(files[s]))
            {
                // RepeatCount 0 still writes the looping block, which reads back as loop count 0.
                Assert.Equal(0, decoder.NetscapeExtension.LoopCount);
                for (int i = 0; i < pictures.Length; i++)
                {
                    int width = i < 2 ? 24 : 200, height = i < 2 ? 16 : 120;
                    AssertPixels((Bitmap)decoder.Frames[i].Image, Point.Empty, width, height, pictures[i]);
                    gif.SelectActiveFrame(FrameDimension.Time, i);
                    AssertPixels(gif, Point.Empty, width, height, pictures[i]);
                }
            }
        }
        // In the GIF format, byte 10 follows the 6-byte signature and the two 16-bit width and
        // height fields; its top bit is the flag checked below.
        byte[] global = File.ReadAllBytes(files[0]), local = File.ReadAllBytes(files[1]);
        // Global colour table flag of the logical screen descriptor.
        Assert.Equal(0x80, global[10] & 0x80);
        Assert.Equal(0, local[10] & 0x80);
        // The second frame reuses the global table instead of repeating its colours.
        Assert.True(global.Length < local.Length);
    }

    /// <summary>
    /// Quantizing to at most 16 colours must keep the exact transparent colour in the palette and
    /// map the key pixels to it, while the gradient half maps to other entries.
    /// </summary>
    [Fact]
    public void OctreeKeepsColourCountAndTransparentColour()
    {
        // A difference frame: mostly the transparent colour, the rest a picture of many colours.
        using (Bitmap source = Paint(64, 48, (x, y) => x < 32 ? Key : Gradient(x, y)))
        using (Bitmap quantized = animatedgifrecorder.Octree.QuantizeImage(source, 16))
        {
            Assert.Equal(PixelFormat.Format8bppIndexed, quantized.PixelFormat);
            Color[] palette = quantized.Palette.Entries;
            Assert.InRange(palette.Length, 2, 16);
            Assert.Contains(palette, c => c == Key);
            // (5, 5) lies in the key half (x < 32), and (40, 40) lies in the gradient half.
            Assert.Equal(Key.ToArgb(), quantized.GetPixel(5, 5).ToArgb());
            Assert.NotEqual(Key.ToArgb(), quantized.GetPixel(40, 40).ToArgb());
        }
    }
}
