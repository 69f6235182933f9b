using System;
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
	}
}
