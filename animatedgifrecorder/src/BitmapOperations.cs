using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace animatedgifrecorder
{
	/// <summary>
	/// Bitmap helpers of the recorder (also used by the editor).
	/// </summary>
	public static class BitmapOperations
	{
		/// <summary>
		/// Takes a picture of an area of the screen.
		/// </summary>
		/// <param name="area">Screen area</param>
		/// <param name="captureCursor">Draw the mouse cursor when it is over the area</param>
		/// <returns>32 bpp bitmap, or null when the screen can't be read</returns>
		internal static Bitmap GetScreenshot(Rectangle area, bool captureCursor)
		{
			Bitmap bitmap = null;
			try
			{
				bitmap = new Bitmap(area.Width, area.Height, PixelFormat.Format32bppArgb);
				using (Graphics g = Graphics.FromImage(bitmap))
				{
					g.CopyFromScreen(area.Location, Point.Empty, area.Size, CopyPixelOperation.SourceCopy);
					if (captureCursor)
					{
						Point position = Cursor.Position;
						Cursor cursor = Cursors.Default;
						Rectangle cursorArea = new Rectangle(position.X - cursor.HotSpot.X - area.X, position.Y - cursor.HotSpot.Y - area.Y,
							cursor.Size.Width, cursor.Size.Height);
						if (cursorArea.IntersectsWith(new Rectangle(Point.Empty, area.Size)))
						{
							try
							{
								cursor.Draw(g, cursorArea);
							}
							catch
							{
							}
						}
					}
				}
				return bitmap;
			}
			catch
			{
				if (bitmap != null)
					bitmap.Dispose();
				return null;
			}
		}

		/// <summary>
		/// Compares two bitmaps pixel by pixel.
		/// </summary>
		/// <returns>True when both have the same size and the same pixels</returns>
		internal static bool CompareBitmaps(Bitmap bitmap1, Bitmap bitmap2)
		{
			if (bitmap1.Size != bitmap2.Size)
				return false;
			int[] pixels1 = GetPixels(bitmap1);
			int[] pixels2 = GetPixels(bitmap2);
			for (int i = 0; i < pixels1.Length; i++)
			{
				if (pixels1[i] != pixels2[i])
					return false;
			}
			return true;
		}

		/// <summary>
		/// The pixels of the current bitmap that did not change since the previous one become the
		/// transparent colour; the changed ones are kept.
		/// </summary>
		/// <returns>32 bpp bitmap of the current bitmap's size</returns>
		public static Bitmap Subtract(this Bitmap previous, Bitmap current, Color transparentColor)
		{
			int width = current.Width;
			int height = current.Height;
			int[] pixelsPrevious = GetPixels(previous);
			int[] pixelsCurrent = GetPixels(current);
			int transparent = transparentColor.ToArgb();
			for (int y = 0; y < height && y < previous.Height; y++)
			{
				for (int x = 0; x < width && x < previous.Width; x++)
				{
					if (pixelsCurrent[y * width + x] == pixelsPrevious[y * previous.Width + x])
						pixelsCurrent[y * width + x] = transparent;
				}
			}
			Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			BitmapData data = result.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
			try
			{
				for (int y = 0; y < height; y++)
					Marshal.Copy(pixelsCurrent, y * width, new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), width);
			}
			finally
			{
				result.UnlockBits(data);
			}
			return result;
		}

		/// <summary>
		/// Copy of the image as a 32 bpp bitmap (indexed images can't be drawn on).
		/// </summary>
		public static Bitmap CreateNonIndexedImage(this Image image)
		{
			Bitmap result = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb);
			using (Graphics g = Graphics.FromImage(result))
			{
				g.CompositingMode = CompositingMode.SourceCopy;
				g.DrawImage(image, new Rectangle(0, 0, image.Width, image.Height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
			}
			return result;
		}

		/// <summary>
		/// Scales the image to the size.
		/// </summary>
		/// <param name="preserveAspectRatio">Keep the proportions: the result fits in the size</param>
		public static Bitmap ResizeImage(this Image image, Size size, bool preserveAspectRatio)
		{
			int width = size.Width;
			int height = size.Height;
			if (preserveAspectRatio)
			{
				float ratio = Math.Min((float)size.Width / image.Width, (float)size.Height / image.Height);
				width = Math.Max(1, (int)(image.Width * ratio));
				height = Math.Max(1, (int)(image.Height * ratio));
			}
			Bitmap result = new Bitmap(width, height, PixelFormat.Format32bppArgb);
			using (Graphics g = Graphics.FromImage(result))
			{
				g.InterpolationMode = InterpolationMode.HighQualityBicubic;
				g.DrawImage(image, new Rectangle(0, 0, width, height), 0, 0, image.Width, image.Height, GraphicsUnit.Pixel);
			}
			return result;
		}

		/// <summary>
		/// Bitmap of the text's size with the text drawn on the background colour.
		/// </summary>
		public static Bitmap BitmapFromText(string text, Font font, Color foreColor, Color backColor)
		{
			SizeF textSize;
			using (Bitmap measure = new Bitmap(1, 1))
			using (Graphics g = Graphics.FromImage(measure))
			{
				textSize = g.MeasureString(text, font);
			}
			Bitmap result = new Bitmap(Math.Max(1, (int)Math.Ceiling(textSize.Width)), Math.Max(1, (int)Math.Ceiling(textSize.Height)));
			using (Graphics g = Graphics.FromImage(result))
			using (SolidBrush brush = new SolidBrush(foreColor))
			{
				g.Clear(backColor);
				g.DrawString(text, font, brush, 0, 0);
			}
			return result;
		}

		/// <summary>
		/// Writes the product name in the bottom right corner of the bitmap (the mark of an
		/// unlicensed recording). An indexed bitmap is replaced by a 32 bpp one.
		/// </summary>
		internal static void CreateWatermark(ref Bitmap bitmap)
		{
			if (bitmap == null)
				return;
			Bitmap watermarked = CreateNonIndexedImage(bitmap);
			string text = AppSettings.AppProduct;
			using (Graphics g = Graphics.FromImage(watermarked))
			{
				float fontSize = Math.Max(6f, Math.Min(24f, watermarked.Height / 8f));
				Font font = new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
				SizeF textSize = g.MeasureString(text, font);
				while (textSize.Width > watermarked.Width - 4 && fontSize > 6f)
				{
					font.Dispose();
					fontSize -= 1f;
					font = new Font(FontFamily.GenericSansSerif, fontSize, FontStyle.Bold, GraphicsUnit.Pixel);
					textSize = g.MeasureString(text, font);
				}
				RectangleF box = new RectangleF(watermarked.Width - textSize.Width - 4, watermarked.Height - textSize.Height - 4,
					textSize.Width + 4, textSize.Height + 4);
				using (SolidBrush back = new SolidBrush(Color.FromArgb(160, 0, 0, 0)))
				using (SolidBrush fore = new SolidBrush(Color.White))
				{
					g.FillRectangle(back, box);
					g.DrawString(text, font, fore, box.X + 2, box.Y + 2);
				}
				font.Dispose();
			}
			bitmap.Dispose();
			bitmap = watermarked;
		}

		/// <summary>
		/// The bitmap's pixels as 32 bpp ARGB values, row after row.
		/// </summary>
		private static int[] GetPixels(Bitmap bitmap)
		{
			Bitmap source = bitmap;
			if (bitmap.PixelFormat != PixelFormat.Format32bppArgb)
				source = CreateNonIndexedImage(bitmap);
			int[] pixels = new int[source.Width * source.Height];
			BitmapData data = source.LockBits(new Rectangle(0, 0, source.Width, source.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
			try
			{
				for (int y = 0; y < source.Height; y++)
					Marshal.Copy(new IntPtr(data.Scan0.ToInt64() + (long)y * data.Stride), pixels, y * source.Width, source.Width);
			}
			finally
			{
				source.UnlockBits(data);
				if (source != bitmap)
					source.Dispose();
			}
			return pixels;
		}
	}
}
