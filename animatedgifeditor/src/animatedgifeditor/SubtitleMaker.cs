/*
 * Turns caption data into images: ReadTxt parses a text file of timed caption lines into Subtitle
 * entries, and the two SubtitleBitmap overloads render caption text to a bitmap. The CSS overload
 * stores its inputs in static fields and starts an STA thread that hosts a WebBrowser. It then
 * waits while that thread's DocumentCompleted handler writes the HTML, measures it, draws it into
 * _bmp and sets _done. Because this state is static, calls of that overload must not overlap. The
 * other overload draws Arial text on a white bitmap with no browser.
 */
#region Using Directives
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using animatedgifrecorder;
#endregion
namespace animatedgifeditor
{
	class SubtitleMaker
	{
		public SubtitleMaker() { }
		static bool _done;
		static string _subtitleText;
		static int _width = 0;
		static string _cssFile;
		static Bitmap _bmp;
		/// <summary>
		/// The {0} slot takes the stylesheet path and {1} the HTML-encoded caption; zero body
		/// margins let the body's scroll size match the caption box.
		/// </summary>
		private static string _htmlContent = @"
<html>
<head>
<link rel='Stylesheet' type='text/css' href='{0}'/>
</head>
<body style='padding:0; margin:0;'>
<div class='box'>{1}</div>
</body>
</html>";
		/// <summary>
		/// Same parse, with the unparsed lines discarded.
		/// </summary>
		public static List<Subtitle> ReadTxt(string textFile)
		{
			string unknownText;
			return ReadTxt(textFile, out unknownText);
		}
		/// <summary>
		/// A line is "time text" or "start-end text" with period decimals and no sign, so "1.5-3
		/// Hello" yields ("Hello", 1.5) and ("", 3). Lines that fail, empty ones included, are
		/// joined with newlines into textInfo. A missing file gives an empty list.
		/// </summary>
		public static List<Subtitle> ReadTxt(string textFile, out string textInfo)
		{
			textInfo = string.Empty;
			List<Subtitle> subTitles = new List<Subtitle>();
			List<string> textInfoLines = new List<string>();
			if (File.Exists(textFile))
			{
				CultureInfo ci = new CultureInfo("en-US");
				using (Stream stream = File.Open(textFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
				{
					using (StreamReader sr = new StreamReader(stream))
					{
						while (!sr.EndOfStream)
						{
							bool ok = false;
							decimal startTime = -1;
							decimal endTime = -1;
							string sr_line = sr.ReadLine();
							string sr_line_txt = string.Empty;
							if (!string.IsNullOrEmpty(sr_line))
							{
								// The split happens only at the first space, so a bare time gives
								// an empty caption.
								string[] tabbedLine = sr_line.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
								if (tabbedLine.Length == 2)
								{
									sr_line_txt = tabbedLine[1];
								}
								string value = tabbedLine[0];
								if (value.Contains("-"))
								{
									string[] times = value.Split(new char[] { '-' }, 2, StringSplitOptions.RemoveEmptyEntries);
									ok = times.Length == 2
										&& decimal.TryParse(times[0], NumberStyles.AllowDecimalPoint, ci, out startTime)
										&& decimal.TryParse(times[1], NumberStyles.AllowDecimalPoint, ci, out endTime);
								}
								else
								{
									ok = decimal.TryParse(value, NumberStyles.AllowDecimalPoint, ci, out startTime);
								}
							}
							if (ok)
							{
								subTitles.Add(new Subtitle(sr_line_txt, startTime));
								// Only a range sets endTime, and it cannot parse negative, so -1
								// marks "no end time"; the empty caption at the end time clears
								// the text shown.
								if (endTime != -1)
								{
									subTitles.Add(new Subtitle(string.Empty, endTime));
								}
							}
							else if (!ok && sr_line != null)
							{
								textInfoLines.Add(sr_line);
							}
						}
					}
				}
			}
			if (textInfoLines.Count > 0)
			{
				textInfo = string.Join("\n", textInfoLines.ToArray());
			}
			return subTitles;
		}
		/// <summary>
		/// A width of zero or less lets the page's own width decide; returns null when rendering
		/// fails.
		/// </summary>
		public static Bitmap SubtitleBitmap(string subtitleText, int width, string cssFile)
		{
			if (subtitleText == null)
				subtitleText = string.Empty;
			_subtitleText = subtitleText;
			_width = width;
			_cssFile = cssFile;
			// Resetting before each render stops a previous call's bitmap or finished flag from
			// being returned.
			_bmp = null;
			_done = false;
			try {
				runBrowserThread();
				// Pumps this thread's messages until the browser thread sets _done, which it does
				// also when rendering fails (then _bmp is null).
				while(!_done)
					Application.DoEvents();
			} catch (Exception) {
				_bmp = null;
			}
			return _bmp;
		}
		public static Bitmap SubtitleBitmap(string subtitleText, int width, int height)
		{
			Bitmap finalImage = null;
			Color fg = Color.Black;
			Color bg = Color.White;
			// Empty text is drawn white on white, so the image shows no text.
			if (string.IsNullOrEmpty(subtitleText))
			{
				subtitleText = "nothing";
				fg = bg;
			}
			Font f = new Font("Arial", 10f);
			Bitmap txtBitmap = animatedgifrecorder.BitmapOperations.BitmapFromText(subtitleText, f, fg, bg);
			f.Dispose();
			finalImage = new Bitmap(width, height);
			using (Graphics g = Graphics.FromImage(finalImage))
			{
				using (SolidBrush b = new SolidBrush(System.Drawing.Color.White))
				{
					g.FillRectangle(b, 0, 0, finalImage.Width, finalImage.Height);
				}
			}
			Size size = txtBitmap.Size;
			// Centres horizontally at the top, e.g. width 200 and text 120 wide give X = 40; wider
			// text gets a negative X and is clipped.
			int X = (finalImage.Size.Width - size.Width) / 2;
			int Y = 0;
			Rectangle rect = new Rectangle(X, Y, size.Width, size.Height);
			using (Graphics dst = Graphics.FromImage(finalImage))
			{
				dst.DrawImage(txtBitmap, rect);
				dst.Flush();
			}
			txtBitmap.Dispose();
			return finalImage;
		}
		private static void runBrowserThread() {
		  // WebBrowser needs an STA thread with a message loop; Application.Run keeps that loop
		  // alive until the handler calls ExitThread.
		  var th = new Thread(() => 
			{
				var br = new WebBrowser();
				br.ScrollBarsEnabled = false;
				br.ScriptErrorsSuppressed = true;
				br.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(browser_DocumentCompleted);
				// Loading a blank page raises DocumentCompleted, where the real content is
				// written.
				br.Navigate("about:blank");
				Application.Run();
			});
			th.SetApartmentState(ApartmentState.STA);
			th.Start();
		}
		private static void browser_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e) 
		{
			WebBrowser br = sender as WebBrowser;
			try
			{
				if (br.Document != null)
				{
					br.Document.OpenNew(true);
					br.Document.Write(string.Format(_htmlContent, _cssFile, WebUtility.HtmlEncode(_subtitleText)));
				}
				else
					br.DocumentText = _htmlContent;
				if (_width <= 0)
				{
					var docRect = br.Document.Body.ScrollRectangle;
					_width = docRect.Width;
				}
				int docHeight = br.Document.Body.ScrollRectangle.Height;
				// The control is resized to the whole document so DrawToBitmap captures all of it.
				br.Width = _width;
				br.Height = docHeight;
				_bmp = new Bitmap(_width, docHeight);
				br.DrawToBitmap(_bmp, new Rectangle(0, 0, _width, docHeight) );
			}
			catch (Exception)
			{
				_bmp = null;
			}
			br.Dispose();
			// Set after disposal, even on failure, so the waiting caller always resumes.
			_done = true;
			Application.ExitThread();
		}
	}
}
