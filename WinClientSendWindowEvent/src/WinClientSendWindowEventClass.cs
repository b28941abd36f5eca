using System.Runtime.InteropServices;

namespace velrito.winclient.WinClientSendWindowEvent
{
	/// <summary>
	/// Finds top-level windows by class and window name and posts messages to them (user32).
	/// </summary>
	public class WinClientSendWindowEventClass
	{
		[DllImport("user32.dll", EntryPoint = "FindWindow")]
		public static extern int FindWindow(string lpClassName, string lpWindowName);

		[DllImport("user32.dll", EntryPoint = "PostMessage")]
		public static extern int PostMessage(int hWnd, int msg, int wParam, int lParam);
	}
}
