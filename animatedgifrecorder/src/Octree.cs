/*
 * Turns ARGB pixels into palette indices. It counts each distinct colour run by run. If the
 * colours fit, each one gets its own entry. Otherwise one reserved colour gets an exact entry and
 * the rest go into an octree split by one bit of red, green and blue per level. The least used
 * nodes are folded until the leaves fit, and the leaves are numbered as averaged colours.
 * QuantizeImage wraps Quantize with the ImageData reader and indexed-bitmap builder, passing no
 * kept colour.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using gifengine;

namespace animatedgifrecorder
{
    internal enum QuantizerType
    {
        Wu,
        Octree
    }

    /// <summary>
    /// Octree colour quantizer
    /// </summary>
    internal static class Octree
    {
        /// <summary>
        /// Reduces the image to an 8-bit indexed bitmap of at most colors palette entries.
        /// An image with no more than colors distinct colours keeps them all exactly; otherwise its most
        /// frequent colour (a flat background, or the transparent colour of a difference frame) keeps
        /// its own exact entry.
        /// </summary>
        internal static Bitmap QuantizeImage(Bitmap image, int colors)
        {
            Color[] palette;
            byte[] indices = Quantize(ImageData.ReadArgb(image), colors, null, out palette);
            return ImageData.CreateIndexed(image.Width, image.Height, indices, palette);
        }

        /// <summary>
        /// Palette indices for ARGB pixels. keep: the colour given its own exact entry when present
        /// (null: the most frequent colour).
        /// </summary>
        internal static byte[] Quantize(int[] pixels, int colors, int? keep, out Color[] palette)
        {
            // Indices are stored as bytes, so the count is clamped to 1..256; for example 300
            // becomes 256 and 0 becomes 1.
            colors = Math.Max(1, Math.Min(colors, 256));
            Dictionary<int, int> counts = new Dictionary<int, int>();
            int last = 0, lastCount = 0;
            for (int i = 0; i < pixels.Length; i++)
            {
                // Equal neighbouring pixels are counted as one run before touching the dictionary;
                // lastCount > 0 makes the first pixel start a run even when it equals the initial
                // 0.
                if (pixels[i] == last && lastCount > 0)
                {
                    lastCount++;
                    continue;
                }
                if (lastCount > 0) Add(counts, last, lastCount);
                last = pixels[i];
                lastCount = 1;
            }
            if (lastCount > 0) Add(counts, last, lastCount);

            Dictionary<int, int> map = new Dictionary<int, int>();
            List<Color> entries = new List<Color>();
            // Few enough distinct colours: each keeps its exact ARGB value, alpha included, in
            // dictionary enumeration order.
            if (counts.Count <= colors)
            {
                foreach (int argb in counts.Keys)
                {
                    map[argb] = entries.Count;
                    entries.Add(Color.FromArgb(argb));
                }
            }
            else
            {
                int reserved = 0;
                bool hasReserved = false;
                if (keep.HasValue)
                {
                    // A caller-given colour is reserved only if it actually occurs in the pixels.
                    hasReserved = counts.ContainsKey(keep.Value);
                    reserved = keep.Value;
                }
                else
                {
                    int best = -1;
                    foreach (KeyValuePair<int, int> pair in counts)
                    {
                        if (pair.Value > best)
                        {
                            best = pair.Value;
                            reserved = pair.Key;
                        }
                    }
                    // With a single palette slot nothing is reserved, so the whole image folds
                    // into one averaged leaf.
                    hasReserved = colors > 1;
                }
                if (hasReserved)
                {
                    map[reserved] = 0;
                    entries.Add(Color.FromArgb(reserved));
                }

                // Many colours: a shallower tree (4 shades a channel in its last level) is as good and much quicker.
                int depth = counts.Count > 65536 ? 6 : 8;
                Node root = new Node();
                List<Node>[] levels = new List<Node>[depth];
                for (int i = 0; i < depth; i++) levels[i] = new List<Node>();
                int leaves = 0;
                foreach (KeyValuePair<int, int> pair in counts)
                {
                    // The reserved colour stays out of the tree, so its entry at index 0 stays
                    // exact and is never averaged with others.
                    if (!hasReserved || pair.Key != reserved)
                    {
                        root.Insert(pair.Key, pair.Value, 0, depth, levels, ref leaves);
                    }
                }

                // Fold the least used nodes of the deepest level first, until the leaves fit.
                int target = Math.Max(1, colors - entries.Count);
                for (int level = depth - 1; level >= 0 && leaves > target; level--)
                {
                    levels[level].Sort((a, b) => a.Count.CompareTo(b.Count));
                    foreach (Node node in levels[level])
                    {
                        if (leaves <= target) break;
                        // Folding a node whose children are leaves turns k leaves into one, so the
                        // count drops by k - 1; three children lower it by 2.
                        leaves -= node.Fold() - 1;
                    }
                }
                // Leaves are numbered depth first after any reserved entry, so tree indices start
                // at 1 when index 0 is taken.
                root.Number(entries);
                foreach (int argb in counts.Keys)
                {
                    // Every counted colour was inserted, so Find's path by its bits always ends at
                    // an existing leaf.
                    if (!map.ContainsKey(argb)) map[argb] = root.Find(argb, 0);
                }
            }

            palette = entries.ToArray();
            byte[] indices = new byte[pixels.Length];
            // lastIndex < 0 forces the first lookup; later pixels reuse the index while the colour
            // repeats.
            int lastPixel = 0, lastIndex = -1;
            for (int i = 0; i < pixels.Length; i++)
            {
                if (lastIndex < 0 || pixels[i] != lastPixel)
                {
                    lastPixel = pixels[i];
                    lastIndex = map[lastPixel];
                }
                indices[i] = (byte)lastIndex;
            }
            return indices;
        }

        static void Add(Dictionary<int, int> counts, int argb, int count)
        {
            int value;
            counts.TryGetValue(argb, out value);
            counts[argb] = value + count;
        }

        class Node
        {
            Node[] _children;
            long _red, _green, _blue;
            int _paletteIndex;
            internal int Count;

            /// <summary>
            /// Bit (7 - level) of red, green and blue gives a child 0..7. At level 0, 0xFF800040
            /// has red bit 1, green 0 and blue 0, giving child 4.
            /// </summary>
            static int Child(int argb, int level)
            {
                int shift = 7 - level;
                return (((argb >> (16 + shift)) & 1) << 2) | (((argb >> (8 + shift)) & 1) << 1) | ((argb >> shift) & 1);
            }

            internal void Insert(int argb, int count, int level, int depth, List<Node>[] levels, ref int leaves)
            {
                // Each node on the path adds the count and the count-weighted channel sums, so any
                // node folded into a leaf can give its average colour.
                Count += count;
                _red += (long)((argb >> 16) & 0xFF) * count;
                _green += (long)((argb >> 8) & 0xFF) * count;
                _blue += (long)(argb & 0xFF) * count;
                if (level == depth) return;
                if (_children == null)
                {
                    _children = new Node[8];
                    // A node joins its level's list when it first gets children; these lists are
                    // the fold candidates.
                    levels[level].Add(this);
                }
                int index = Child(argb, level);
                if (_children[index] == null)
                {
                    _children[index] = new Node();
                    // A new child at the last level is a new bottom leaf.
                    if (level == depth - 1) leaves++;
                }
                _children[index].Insert(argb, count, level + 1, depth, levels, ref leaves);
            }

            /// <summary>
            /// Makes the node a leaf in place of its children; returns how many leaves it replaced
            /// </summary>
            internal int Fold()
            {
                int folded = 0;
                foreach (Node child in _children)
                {
                    if (child != null) folded++;
                }
                _children = null;
                return folded;
            }

            internal void Number(List<Color> entries)
            {
                if (_children == null)
                {
                    _paletteIndex = entries.Count;
                    // Count-weighted average: two pixels of red 10 and one of 40 give 60 / 3 = 20.
                    // Alpha is set to 255 for tree entries.
                    entries.Add(Color.FromArgb(255, (int)(_red / Count), (int)(_green / Count), (int)(_blue / Count)));
                    return;
                }
                foreach (Node child in _children)
                {
                    if (child != null) child.Number(entries);
                }
            }

            internal int Find(int argb, int level)
            {
                // The descent stops at the first leaf, which after folding may sit above the
                // bottom level.
                return _children == null ? _paletteIndex : _children[Child(argb, level)].Find(argb, level + 1);
            }
        }
    }
}
