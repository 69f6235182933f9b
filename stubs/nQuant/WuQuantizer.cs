// Stands in for nQuant.WuQuantizer of the nQuant library (not served by NuGet): Xiaolin Wu's colour
// quantizer reducing an image to an 8-bit indexed bitmap of at most 256 colours. Only the member the
// recorder calls. An image of no more than 256 colours keeps them all; otherwise its most frequent colour
// (e.g. the recorder's transparent colour) keeps an exact palette entry. Alpha is not quantized.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;
using System.Runtime.InteropServices;

namespace nQuant
{
    public class WuQuantizer
    {
        const int Side = 33;
        const int MaxColors = 256;

        long[] _weight, _red, _green, _blue;
        double[] _squares;

        /// <summary>
        /// This stub accepts a bitmap in any pixel format, because it first redraws the image into
        /// a 32-bit ARGB copy. nQuant's QuantizeImage instead throws a QuantizationException when
        /// the bitmap is not 32-bit ARGB.
        /// </summary>
        public Image QuantizeImage(Bitmap image)
        {
            int width = image.Width, height = image.Height;
            int[] pixels = new int[width * height];
            using (Bitmap argb = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(argb))
                {
                    g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                    g.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel);
                }
                BitmapData data = argb.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < height; y++)
                {
                    Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), pixels, y * width, width);
                }
                argb.UnlockBits(data);
            }

            Dictionary<int, int> counts = new Dictionary<int, int>();
            foreach (int pixel in pixels)
            {
                int count;
                counts.TryGetValue(pixel, out count);
                counts[pixel] = count + 1;
            }

            List<Color> palette = new List<Color>();
            Dictionary<int, int> map = new Dictionary<int, int>();
            if (counts.Count <= MaxColors)
            {
                foreach (int colour in counts.Keys)
                {
                    map[colour] = palette.Count;
                    palette.Add(Color.FromArgb(colour));
                }
            }
            else
            {
                int reserved = 0, best = -1;
                foreach (KeyValuePair<int, int> pair in counts)
                {
                    if (pair.Value > best)
                    {
                        best = pair.Value;
                        reserved = pair.Key;
                    }
                }
                map[reserved] = 0;
                palette.Add(Color.FromArgb(reserved));
                BuildMoments(counts, reserved);
                int[] tag = new int[Side * Side * Side];
                foreach (Box box in Split(MaxColors - 1))
                {
                    long weight = Volume(box, _weight);
                    if (weight == 0) continue;
                    Mark(box, palette.Count, tag);
                    // Each averaged palette entry is fully opaque. A pixel whose colour is neither
                    // kept exactly nor the reserved colour therefore loses its alpha, whereas
                    // nQuant also quantizes the alpha channel.
                    palette.Add(Color.FromArgb(255, (int)(Volume(box, _red) / weight), (int)(Volume(box, _green) / weight), (int)(Volume(box, _blue) / weight)));
                }
                foreach (int colour in counts.Keys)
                {
                    if (colour != reserved) map[colour] = tag[CellOf(colour)];
                }
            }

            Bitmap result = new Bitmap(width, height, PixelFormat.Format8bppIndexed);
            BitmapData target = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format8bppIndexed);
            byte[] row = new byte[width];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++) row[x] = (byte)map[pixels[y * width + x]];
                Marshal.Copy(row, 0, new IntPtr(target.Scan0.ToInt64() + (long)y * target.Stride), width);
            }
            result.UnlockBits(target);

            ColorPalette resultPalette;
            try
            {
                // ColorPalette has no public constructor; its internal one takes the number of entries.
                resultPalette = (ColorPalette)Activator.CreateInstance(typeof(ColorPalette), BindingFlags.NonPublic | BindingFlags.Instance, null, new object[] { palette.Count }, null);
            }
            catch (MissingMethodException)
            {
                resultPalette = result.Palette;
            }
            for (int i = 0; i < resultPalette.Entries.Length; i++) resultPalette.Entries[i] = palette[Math.Min(i, palette.Count - 1)];
            result.Palette = resultPalette;
            return result;
        }

        static int Index(int r, int g, int b)
        {
            return (r * Side + g) * Side + b;
        }

        static int CellOf(int colour)
        {
            return Index(((colour >> 16) & 0xFF) / 8 + 1, ((colour >> 8) & 0xFF) / 8 + 1, (colour & 0xFF) / 8 + 1);
        }

        /// <summary>
        /// Histogram of the colours (5 bits a channel) turned into cumulative moments
        /// </summary>
        void BuildMoments(Dictionary<int, int> counts, int reserved)
        {
            int size = Side * Side * Side;
            _weight = new long[size];
            _red = new long[size];
            _green = new long[size];
            _blue = new long[size];
            _squares = new double[size];
            foreach (KeyValuePair<int, int> pair in counts)
            {
                if (pair.Key == reserved) continue;
                int r = (pair.Key >> 16) & 0xFF, g = (pair.Key >> 8) & 0xFF, b = pair.Key & 0xFF;
                int cell = CellOf(pair.Key);
                _weight[cell] += pair.Value;
                _red[cell] += (long)r * pair.Value;
                _green[cell] += (long)g * pair.Value;
                _blue[cell] += (long)b * pair.Value;
                _squares[cell] += (double)(r * r + g * g + b * b) * pair.Value;
            }
            for (int r = 1; r < Side; r++)
            {
                long[] area = new long[Side], areaR = new long[Side], areaG = new long[Side], areaB = new long[Side];
                double[] area2 = new double[Side];
                for (int g = 1; g < Side; g++)
                {
                    long line = 0, lineR = 0, lineG = 0, lineB = 0;
                    double line2 = 0;
                    for (int b = 1; b < Side; b++)
                    {
                        int cell = Index(r, g, b), below = Index(r - 1, g, b);
                        line += _weight[cell];
                        lineR += _red[cell];
                        lineG += _green[cell];
                        lineB += _blue[cell];
                        line2 += _squares[cell];
                        area[b] += line;
                        areaR[b] += lineR;
                        areaG[b] += lineG;
                        areaB[b] += lineB;
                        area2[b] += line2;
                        _weight[cell] = _weight[below] + area[b];
                        _red[cell] = _red[below] + areaR[b];
                        _green[cell] = _green[below] + areaG[b];
                        _blue[cell] = _blue[below] + areaB[b];
                        _squares[cell] = _squares[below] + area2[b];
                    }
                }
            }
        }

        class Box
        {
            internal int R0, R1, G0, G1, B0, B1;
            internal int Size { get { return (R1 - R0) * (G1 - G0) * (B1 - B0); } }
        }

        /// <summary>
        /// Splits the colour cube, always the box of largest variance, into at most count boxes
        /// </summary>
        List<Box> Split(int count)
        {
            List<Box> boxes = new List<Box> { new Box { R1 = Side - 1, G1 = Side - 1, B1 = Side - 1 } };
            List<double> variance = new List<double> { 0 };
            int next = 0;
            while (boxes.Count < count)
            {
                Box second = new Box();
                if (Cut(boxes[next], second))
                {
                    variance[next] = boxes[next].Size > 1 ? Variance(boxes[next]) : 0;
                    boxes.Add(second);
                    variance.Add(second.Size > 1 ? Variance(second) : 0);
                }
                else
                {
                    variance[next] = 0;
                }
                next = 0;
                for (int k = 1; k < boxes.Count; k++)
                {
                    if (variance[k] > variance[next]) next = k;
                }
                if (variance[next] <= 0) break;
            }
            return boxes;
        }

        static long Volume(Box c, long[] m)
        {
            return m[Index(c.R1, c.G1, c.B1)] - m[Index(c.R1, c.G1, c.B0)] - m[Index(c.R1, c.G0, c.B1)] + m[Index(c.R1, c.G0, c.B0)]
                - m[Index(c.R0, c.G1, c.B1)] + m[Index(c.R0, c.G1, c.B0)] + m[Index(c.R0, c.G0, c.B1)] - m[Index(c.R0, c.G0, c.B0)];
        }

        double Variance(Box c)
        {
            double r = Volume(c, _red), g = Volume(c, _green), b = Volume(c, _blue);
            double squares = _squares[Index(c.R1, c.G1, c.B1)] - _squares[Index(c.R1, c.G1, c.B0)] - _squares[Index(c.R1, c.G0, c.B1)] + _squares[Index(c.R1, c.G0, c.B0)]
                - _squares[Index(c.R0, c.G1, c.B1)] + _squares[Index(c.R0, c.G1, c.B0)] + _squares[Index(c.R0, c.G0, c.B1)] - _squares[Index(c.R0, c.G0, c.B0)];
            long weight = Volume(c, _weight);
            return weight == 0 ? 0 : squares - (r * r + g * g + b * b) / weight;
        }

        // Moment m of the box with its upper bound along axis (0 red, 1 green, 2 blue) moved to position.
        static long Slice(Box c, int axis, int position, long[] m)
        {
            int r1 = axis == 0 ? position : c.R1, g1 = axis == 1 ? position : c.G1, b1 = axis == 2 ? position : c.B1;
            return m[Index(r1, g1, b1)] - m[Index(r1, g1, c.B0)] - m[Index(r1, c.G0, b1)] + m[Index(r1, c.G0, c.B0)]
                - m[Index(c.R0, g1, b1)] + m[Index(c.R0, g1, c.B0)] + m[Index(c.R0, c.G0, b1)] - m[Index(c.R0, c.G0, c.B0)];
        }

        double Maximize(Box c, int axis, int first, int last, out int cut, long r, long g, long b, long w)
        {
            double max = 0;
            cut = -1;
            for (int i = first; i < last; i++)
            {
                long halfR = Slice(c, axis, i, _red), halfG = Slice(c, axis, i, _green), halfB = Slice(c, axis, i, _blue);
                long halfW = Slice(c, axis, i, _weight);
                if (halfW == 0 || halfW == w) continue;
                double score = ((double)halfR * halfR + (double)halfG * halfG + (double)halfB * halfB) / halfW;
                halfR = r - halfR;
                halfG = g - halfG;
                halfB = b - halfB;
                score += ((double)halfR * halfR + (double)halfG * halfG + (double)halfB * halfB) / (w - halfW);
                if (score > max)
                {
                    max = score;
                    cut = i;
                }
            }
            return max;
        }

        bool Cut(Box first, Box second)
        {
            long r = Volume(first, _red), g = Volume(first, _green), b = Volume(first, _blue), w = Volume(first, _weight);
            int cutR, cutG, cutB;
            double maxR = Maximize(first, 0, first.R0 + 1, first.R1, out cutR, r, g, b, w);
            double maxG = Maximize(first, 1, first.G0 + 1, first.G1, out cutG, r, g, b, w);
            double maxB = Maximize(first, 2, first.B0 + 1, first.B1, out cutB, r, g, b, w);
            second.R0 = first.R0;
            second.G0 = first.G0;
            second.B0 = first.B0;
            second.R1 = first.R1;
            second.G1 = first.G1;
            second.B1 = first.B1;
            if (maxR >= maxG && maxR >= maxB)
            {
                if (cutR < 0) return false;
                second.R0 = first.R1 = cutR;
            }
            else if (maxG >= maxR && maxG >= maxB)
            {
                second.G0 = first.G1 = cutG;
            }
            else
            {
                second.B0 = first.B1 = cutB;
            }
            return true;
        }

        static void Mark(Box c, int label, int[] tag)
        {
            for (int r = c.R0 + 1; r <= c.R1; r++)
                for (int g = c.G0 + 1; g <= c.G1; g++)
                    for (int b = c.B0 + 1; b <= c.B1; b++)
                        tag[Index(r, g, b)] = label;
        }
    }
}
