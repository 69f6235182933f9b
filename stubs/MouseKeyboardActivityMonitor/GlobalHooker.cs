// Stand-in for MouseKeyboardActivityMonitor.WinApi.GlobalHooker (the global hook installer).
// The "hook" here is a message filter on the application's message loop: it sees the key messages
// of every window of the application.
using System.Windows.Forms;

namespace MouseKeyboardActivityMonitor.WinApi
{
	public class GlobalHooker
	{
		internal void Subscribe(IMessageFilter listener)
		{
			Application.AddMessageFilter(listener);
		}

		internal void Unsubscribe(IMessageFilter listener)
		{
			Application.RemoveMessageFilter(listener);
		}
	}
}
