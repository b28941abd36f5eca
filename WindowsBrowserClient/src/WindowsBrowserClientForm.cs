using System;
using System.Collections;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using velrito.winclient.ClientExecuteUtils;

namespace velrito.winclient.WindowsBrowserClient {
  /// <summary>
  /// The browser-client window: shows a portal page in the IE control, whose scripts reach
  /// JSFunctionsClass as window.external. Windows that the page opens become child forms of
  /// the main window.
  /// </summary>
  public class WindowsBrowserClientForm : Form {

    /// <summary>The main window of a child form; null for the main window itself.</summary>
    public WindowsBrowserClientForm callerForm;

    /// <summary>The main window's child forms under the names the page gave them.</summary>
    public Hashtable allWindows=new Hashtable();

    public int uniqueId=0;

    public AxSHDocVw.AxWebBrowser ieControl;

    public ClientExecuteUtilsClass clientExecuteUtils;

    private object windowHandle;

    private string[] droppedFiles;

    public WindowsBrowserClientForm (WindowsBrowserClientForm callerForm, string title, int width, int height) {
      this.callerForm=callerForm;
      this.Text=title;
      // Menu entries carry no size; 0 keeps the default.
      if (width>0 && height>0) this.Size=new Size(width,height);
      ieControl=new AxSHDocVw.AxWebBrowser();
      ieControl.Dock=DockStyle.Fill;
      ieControl.AllowDrop=true;
      ieControl.ObjectForScripting=new JSFunctionsClass(this);
      ieControl.NewWindow+=new AxSHDocVw.NewWindowEventHandler(ieControl_NewWindow);
      ieControl.DragEnter+=new DragEventHandler(ieControl_DragEnter);
      ieControl.DragDrop+=new DragEventHandler(ieControl_DragDrop);
      this.Controls.Add(ieControl);
    }

    private void ieControl_NewWindow (object sender, AxSHDocVw.NewWindowEventArgs e) {
      WindowsBrowserClientForm mainForm=(callerForm==null) ? this : callerForm;
      WindowsBrowserClientForm childForm=new WindowsBrowserClientForm(mainForm,e.name,0,0);
      mainForm.allWindows[e.name]=childForm;
      childForm.Closed+=delegate { mainForm.allWindows.Remove(e.name); };
      childForm.Show();
      childForm.ieControl.Navigate(e.url);
    }

    private void ieControl_DragEnter (object sender, DragEventArgs e) {
      e.Effect=e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
    }

    private void ieControl_DragDrop (object sender, DragEventArgs e) {
      try {
        // The page tells where the files go through getDropInfoCallback.
        droppedFiles=(string[])(e.Data.GetData(DataFormats.FileDrop));
        mshtml.HTMLDocument doc=(mshtml.HTMLDocument)(ieControl.Document);
        doc.parentWindow.execScript("getDropInfo()","javascript");
      } catch (Exception ex) { logException("Exception (36): ",ex); }
    }

    public ClientExecuteUtilsClass getClientExecuteUtils () {
      if (clientExecuteUtils==null) clientExecuteUtils=new ClientExecuteUtilsClass();
      return clientExecuteUtils;
    }

    public object getWindowHandle () {
      return windowHandle;
    }

    public void setWindowHandle (object windowHandle) {
      this.windowHandle=windowHandle;
    }

    public void setDropInfo (string dropInfo) {
      Hashtable inParams=new Hashtable();
      inParams.Add("userName",ClientExecuteUtilsClass.getUserName());
      inParams.Add("dropInfo",dropInfo);
      if (droppedFiles!=null) {
        inParams.Add("files",droppedFiles);
        inParams.Add("dropActive","true");
        droppedFiles=null;
      }
      new Thread(new ThreadStart(new UploadThread(inParams,this).ThreadProc)).Start();
    }

    public void execInternalCommand (string intCommand) {
      if (intCommand=="close") this.Close();
    }

    public static void logException (string msg, Exception e) {
      ClientExecuteUtilsClass.logException(msg,e);
    }

    /// <summary>
    /// Started by the clientExecute service: url, width, height, title.
    /// </summary>
    [STAThread]
    static void Main (string[] args) {
      WindowsBrowserClientForm form=new WindowsBrowserClientForm(null,args[3],int.Parse(args[1]),int.Parse(args[2]));
      form.ieControl.Navigate(args[0]);
      Application.Run(form);
    }
  }
}
