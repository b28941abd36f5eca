/*
 * Looks up the desktop's Progman window and then the taskbar's Shell_TrayWnd window by class name,
 * and posts message 0x12 to each in turn.
 */
namespace WinClientShutdownExplorer {
	internal class WinClientShutdownExplorerClass {
		[System.STAThread]
		static void Main(string[] args) {
			int hWnd;
			hWnd = velrito.winclient.WinClientSendWindowEvent.WinClientSendWindowEventClass.FindWindow("Progman", null);
			velrito.winclient.WinClientSendWindowEvent.WinClientSendWindowEventClass.PostMessage(hWnd, 0x12, 0, 1);
			hWnd = velrito.winclient.WinClientSendWindowEvent.WinClientSendWindowEventClass.FindWindow("Shell_TrayWnd", null);
			// Same message as the first post, except that the last argument is 0 here rather than
			// 1.
			velrito.winclient.WinClientSendWindowEvent.WinClientSendWindowEventClass.PostMessage(hWnd, 0x12, 0, 0);
		}
	}
}
