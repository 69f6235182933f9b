// Stand-in for the MouseKeyboardActivityMonitor library (global keyboard hook) the recorder uses.
// X11 has no global keyboard hook, so this listener raises KeyUp for the keys released in the
// application's own windows: while enabled it filters the application's WM_KEYUP/WM_SYSKEYUP messages.
using System;
using System.Windows.Forms;
using MouseKeyboardActivityMonitor.WinApi;

namespace MouseKeyboardActivityMonitor
{
	public class KeyboardHookListener : IMessageFilter, IDisposable
	{
		private const int WM_KEYUP = 0x0101;
		private const int WM_SYSKEYUP = 0x0105;

		private readonly GlobalHooker _hooker;
		private bool _enabled;

		public event KeyEventHandler KeyUp;

		public KeyboardHookListener(GlobalHooker hooker)
		{
			_hooker = hooker;
		}

		/// <summary>
		/// Starts or stops listening.
		/// </summary>
		public bool Enabled
		{
			get { return _enabled; }
			set
			{
				if (value == _enabled)
					return;
				_enabled = value;
				if (value)
					_hooker.Subscribe(this);
				else
					_hooker.Unsubscribe(this);
			}
		}

		public bool PreFilterMessage(ref Message m)
		{
			if (m.Msg == WM_KEYUP || m.Msg == WM_SYSKEYUP)
			{
				KeyEventHandler handler = KeyUp;
				if (handler != null)
				{
					Keys keyData = (Keys)(m.WParam.ToInt64() & (long)Keys.KeyCode) | Control.ModifierKeys;
					handler(this, new KeyEventArgs(keyData));
				}
			}
			// The message still goes on to the window.
			return false;
		}

		public void Dispose()
		{
			Enabled = false;
		}
	}
}
