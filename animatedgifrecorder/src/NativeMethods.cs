using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace animatedgifrecorder
{
	/// <summary>
	/// Window and shell helpers. Written with calls that run under Mono too (it has no user32/shell32).
	/// </summary>
	public static class NativeMethods
	{
		/// <summary>
		/// Shell special folders. The values are the CSIDL numbers, which are also the values of
		/// Environment.SpecialFolder.
		/// </summary>
		public enum SpecialFolderCSIDL
		{
			CSIDL_MYVIDEO = 0x0E,
			CSIDL_MYPICTURES = 0x27
		}

		/// <summary>
		/// Handle of the desktop window: the handle 0 stands for the whole screen (Graphics.FromHwnd(IntPtr.Zero)).
		/// </summary>
		public static IntPtr GetDesktopWindow()
		{
			return IntPtr.Zero;
		}

		/// <summary>
		/// Puts the window over all non-topmost windows.
		/// </summary>
		public static bool SetTopmost(IntPtr hWnd)
		{
			Form form = Control.FromHandle(hWnd) as Form;
			if (form == null)
				return false;
			if (!form.TopMost)
				form.TopMost = true;
			return true;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct XRectangle
		{
			public short x, y;
			public ushort width, height;
		}

		[DllImport("libX11")]
		private static extern IntPtr XOpenDisplay(IntPtr displayName);
		[DllImport("libX11")]
		private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int childrenCount);
		[DllImport("libX11")]
		private static extern int XFree(IntPtr data);
		[DllImport("libX11")]
		private static extern int XFlush(IntPtr display);
		[DllImport("libXext.so.6")]
		private static extern void XShapeCombineRectangles(IntPtr display, IntPtr window, int destKind, int xOff, int yOff, XRectangle[] rectangles, int count, int op, int ordering);

		private static IntPtr _display;

		/// <summary>
		/// Under Mono (X11) Form.Region is only used for painting: this shapes the form's top-level
		/// X window to the region's rectangles (ShapeBounding, ShapeSet), so what lies outside them
		/// shows the windows beneath.
		/// </summary>
		public static void SetWindowShape(IntPtr hWnd, RectangleF[] scans)
		{
			if (_display == IntPtr.Zero)
				_display = XOpenDisplay(IntPtr.Zero);
			IntPtr root, parent, children, top = hWnd;
			int count;
			// Mono's handle is the client window; the window whose parent is the root is the top-level one.
			while (XQueryTree(_display, top, out root, out parent, out children, out count) != 0)
			{
				if (children != IntPtr.Zero)
					XFree(children);
				if (parent == root)
					break;
				top = parent;
			}
			XRectangle[] rectangles = new XRectangle[scans.Length];
			for (int i = 0; i < scans.Length; i++)
			{
				rectangles[i].x = (short)scans[i].X;
				rectangles[i].y = (short)scans[i].Y;
				rectangles[i].width = (ushort)scans[i].Width;
				rectangles[i].height = (ushort)scans[i].Height;
			}
			XShapeCombineRectangles(_display, top, 0, 0, 0, rectangles, rectangles.Length, 0, 0);
			XFlush(_display);
		}
	}
}
