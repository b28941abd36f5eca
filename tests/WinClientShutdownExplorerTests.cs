/*
 * Opens X windows under the desktop and taskbar class names and waits until FindWindow sees both.
 * It then runs the WinClientShutdownExplorer entry point in this process and expects both windows
 * to close within ten seconds. The finally block kills any still running.
 */
using System.Diagnostics;
using System.Reflection;
using velrito.winclient.WinClientSendWindowEvent;
using Xunit;

namespace Security.Tests
{
  public class WinClientShutdownExplorerTests
  {
    [Fact]
    public void DesktopAndTaskbarAreAskedToQuit()
    {
      // X windows under the class names of Explorer's desktop and taskbar stand in for them.
      Process desktop = Process.Start("xmessage", "-name Progman desktop");
      Process taskbar = Process.Start("xmessage", "-name Shell_TrayWnd taskbar");
      try
      {
        WindowsBrowserClientTests.WaitFor(() => WinClientSendWindowEventClass.FindWindow("Progman", null) != 0
                                                && WinClientSendWindowEventClass.FindWindow("Shell_TrayWnd", null) != 0);

        Assembly.Load("WinClientShutdownExplorer").EntryPoint.Invoke(null, new object[] { new string[0] });

        Assert.True(desktop.WaitForExit(10000));
        Assert.True(taskbar.WaitForExit(10000));
      }
      finally
      {
        if (!desktop.HasExited) desktop.Kill();
        if (!taskbar.HasExited) taskbar.Kill();
      }
    }
  }
}
