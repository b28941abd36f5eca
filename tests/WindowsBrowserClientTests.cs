/*
 * Tests WindowsBrowserClientForm: window name numbering, child windows a page opens and their
 * script handles, uploads of dropped files, and the close command. The tests reach the page-facing
 * JSFunctionsClass through the control's ObjectForScripting. They read the document's
 * executedScripts list for the scripts the form ran, and use WaitFor where uploads finish on
 * another thread.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using velrito.winclient.WindowsBrowserClient;
using Xunit;

namespace Security.Tests
{
  public class WindowsBrowserClientTests
  {
    private static JSFunctionsClass External(WindowsBrowserClientForm form)
    {
      return (JSFunctionsClass) form.ieControl.ObjectForScripting;
    }

    private static ArrayList Scripts(WindowsBrowserClientForm form)
    {
      return ((mshtml.HTMLDocument) form.ieControl.Document).parentWindow.executedScripts;
    }

    /// <summary>
    /// Polls every 20 ms for up to ten seconds, then asserts once more so a timeout fails the test.
    /// </summary>
    internal static void WaitFor(Func<bool> done)
    {
      Stopwatch watch = Stopwatch.StartNew();
      while (!done() && watch.ElapsedMilliseconds < 10000) Thread.Sleep(20);
      Assert.True(done());
    }

    [Fact]
    public void SequenceIdsSkipNamesOfOpenWindows()
    {
      TestSetup.Ensure();
      using (WindowsBrowserClientForm form = new WindowsBrowserClientForm(null, "T", 550, 450))
      {
        Assert.Equal(new System.Drawing.Size(550, 450), form.Size);
        // Registering a window as "2" makes the next ids skip it: 1, then 3.
        form.allWindows["2"] = form;
        Assert.Equal("1", External(form).getSequenceId());
        Assert.Equal("3", External(form).getSequenceId());
      }
    }

    [Fact]
    public void ChildWindowAnswersWithTheHandleItsPageGave()
    {
      using (FakeClientExecute service = new FakeClientExecute((a, p) =>
        a == "scripted" ? "<html><script>function getContentWindow(n){}</script><p>child</p></html>" : "<html>plain</html>"))
      using (WindowsBrowserClientForm main = new WindowsBrowserClientForm(null, "T", 0, 0))
      {
        string root = "http://127.0.0.1:" + service.port + "/";
        // The window name becomes the child's key in allWindows and its title; only the scripted
        // page defines getContentWindow.
        main.ieControl.OpenWindow(root + "scripted", "5");
        main.ieControl.OpenWindow(root + "plain", "6");
        WindowsBrowserClientForm child = (WindowsBrowserClientForm) main.allWindows["5"];
        Assert.Same(main, child.callerForm);
        Assert.Equal("5", child.Text);

        object handle = new object();
        // The child's page reports its handle by callback, main then returns that object, and the
        // child ran getContentWindow(5) to ask for it.
        External(child).getWindowHandleCallback("5", handle);
        Assert.Same(handle, External(main).getWindowHandle("5"));
        Assert.Equal(new object[] { "getContentWindow(5)" }, Scripts(child).ToArray());
        // A child whose page lacks getContentWindow and a name with no window both give null.
        Assert.Null(External(main).getWindowHandle("6"));
        Assert.Null(External(main).getWindowHandle("7"));

        child.Close();
        Assert.False(main.allWindows.ContainsKey("5"));
      }
    }

    [Fact]
    public void DroppedFilesAreUploadedToTheFolderThePageNames()
    {
      // Pairs ids 7 and 9 with names a.txt and b.txt; it is reassigned below, and the lambda reads
      // the current value.
      string upload = "ids[]=7\nnames[]=a.txt\nids[]=9\nnames[]=b.txt";
      using (FakeClientExecute service = new FakeClientExecute((a, p) => a == "object:uploadFiles" ? upload : "<html>drop here</html>"))
      using (WindowsBrowserClientForm form = new WindowsBrowserClientForm(null, "T", 0, 0))
      {
        form.ieControl.Navigate("http://127.0.0.1:" + service.port + "/page");
        // A drop first runs getDropInfo() in the page, whose callback value is sent with the
        // upload as dropInfo.
        form.ieControl.DropFiles(new[] { "/tmp/a.txt", "/tmp/b.txt" });
        Assert.Equal("getDropInfo()", Scripts(form)[0]);
        External(form).getDropInfoCallback("42");
        WaitFor(() => Scripts(form).Count == 2);
        Assert.Equal("dropFinished('7:9','a.txt:b.txt')", Scripts(form)[1]);
        Hashtable call = service.Call("object:uploadFiles");
        Assert.Equal("/tmp/a.txt,/tmp/b.txt", call["files"]);
        Assert.Equal("42", call["dropInfo"]);
        WaitFor(() => form.Enabled);

        upload = "status=error\nerrorText=no such folder";
        service.actions.Clear();
        form.ieControl.DropFiles(new[] { "/tmp/c.txt" });
        External(form).getDropInfoCallback("43");
        WaitFor(() => service.actions.Count == 1);
        WaitFor(() => form.Enabled);
        // The error reply adds no script: only the two getDropInfo() calls and the one
        // dropFinished.
        Assert.Equal(3, Scripts(form).Count);

        // A reply with fewer names than ids fails the upload; once its message is closed the form is enabled again.
        upload = "ids[]=7\nids[]=9\nnames[]=a.txt";
        form.ieControl.DropFiles(new[] { "/tmp/d.txt" });
        External(form).getDropInfoCallback("44");
        Form message = null;
        WaitFor(() => (message = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is WindowsBrowserClientForm))) != null);
        // The form stays disabled while the message is open; the message is closed on its own
        // thread through Invoke.
        Assert.False(form.Enabled);
        message.Invoke(new MethodInvoker(message.Close));
        WaitFor(() => form.Enabled);
      }
    }

    [Fact]
    public void CloseCommandClosesTheWindow()
    {
      TestSetup.Ensure();
      // No using block, since the close command disposes the form itself.
      WindowsBrowserClientForm form = new WindowsBrowserClientForm(null, "T", 0, 0);
      form.Show();
      External(form).execInternalCommand("close");
      Assert.True(form.IsDisposed);
    }
  }
}
