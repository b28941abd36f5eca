/*
 * Exposes callbacks to page script through an IDispatch interface, and runs file uploads for the
 * form. JSFunctionsClass searches the allWindows table of the calling form (or of its owner when
 * callerForm is null) by tab number. getWindowHandle runs getContentWindow in the child page,
 * while getWindowHandleCallback stores a handle on that child. UploadThread sends dropped files
 * through clientExecuteUtils and passes the returned ids and names to the page's dropFinished
 * function.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Collections;
using System.Web;

using velrito.winclient.WinClientSendWindowEvent;

namespace velrito.winclient.WindowsBrowserClient {
  /// <summary>
  /// IDispatch only, so script reaches these members by name through late binding.
  /// </summary>
  [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
  public interface IJSFunctions {

    object getWindowHandle (string tabNumber);

    void getWindowHandleCallback (string tabNumber, object windowHandle);
  }

  public class JSFunctionsClass : IJSFunctions {

    private WindowsBrowserClientForm myOwner;

    public JSFunctionsClass (WindowsBrowserClientForm ownerForm) {
      myOwner=ownerForm;
    }

    public object getWindowHandle (string tabNumber) {
      try {
        // the main window holds all windows in a hashtable
        WindowsBrowserClientForm callingForm=myOwner.callerForm;
        // Falling back to the owner means the table lookup always has a form to search.
        if (callingForm==null) callingForm=myOwner;
        WindowsBrowserClientForm childForm=(WindowsBrowserClientForm)(callingForm.allWindows[tabNumber]);
        object windowHandle=null;
        if (childForm!=null) {
          mshtml.HTMLDocument doc=(mshtml.HTMLDocument)(childForm.ieControl.Document);
          int scriptCount=doc.parentWindow.document.scripts.length;
          // The script call is skipped when the child page has no script elements, which returns
          // null; an unknown tab number also yields null.
          if (scriptCount>0) {
            doc.parentWindow.execScript("getContentWindow(" + tabNumber + ")", "javascript");
            windowHandle=childForm.getWindowHandle();
          } else {
            return null;
          }
        }
        return windowHandle;        
      } catch (Exception e) { WindowsBrowserClientForm.logException("Exception (29): ",e); }
      return null;
    }

    public void getWindowHandleCallback (string tabNumber, object windowHandle) {
      try {
        // the main window holds all windows in a hashtable
        WindowsBrowserClientForm callingForm=myOwner.callerForm;
        if (callingForm==null) callingForm=myOwner;
        WindowsBrowserClientForm childForm=(WindowsBrowserClientForm)(callingForm.allWindows[tabNumber]);
        if (childForm!=null) {
          childForm.setWindowHandle(windowHandle);
        }
      } catch (Exception e) { WindowsBrowserClientForm.logException("Exception (30): ",e); }
    }

    public void getDropInfoCallback (string dropInfo) {
      try {
        myOwner.setDropInfo(dropInfo);
      } catch (Exception e) { WindowsBrowserClientForm.logException("Exception (31): ",e); }
    }

    public void execInternalCommand (string intCommand) {
      try {
        myOwner.execInternalCommand(intCommand);
      } catch(Exception e) {WindowsBrowserClientForm.logException("Exception (32): ",e);}
    }

    public string getSequenceId() {
      try {
        // the main window holds all windows in a hashtable
        WindowsBrowserClientForm callingForm=myOwner.callerForm;
        if (callingForm==null) callingForm=myOwner;
        // The counter increments before the first test, so the last id is not handed out again at
        // once. Ids wrap modulo 65535, and any id already used as a key in allWindows is skipped.
        // For example, a uniqueId of 65536 gives "1", and if "1" is taken the next try gives "2".
        callingForm.uniqueId++;
        string uniqueIdString=null;
        while (true) {
          uniqueIdString=""+(callingForm.uniqueId % 65535);
          if (!(callingForm.allWindows.ContainsKey(uniqueIdString))) break;
          callingForm.uniqueId++;
        }
        return uniqueIdString;
      } catch (Exception e) { WindowsBrowserClientForm.logException("Exception (33): ",e); }
      return null;
    }
  }
  
  public class UploadThread {

    private Hashtable inParams;

    private WindowsBrowserClientForm form;

    public UploadThread(Hashtable inParams, WindowsBrowserClientForm form) {
      this.inParams=inParams;
      this.form=form;
    }

    public void ThreadProc() {
      try {
        if (inParams.ContainsKey("dropActive")) {
          // The form stays disabled for the upload; the finally below enables it again, also
          // after an exception.
          form.Enabled=false;
          form.getClientExecuteUtils();
          Hashtable outParams=form.clientExecuteUtils.callClientExecuteFunction(inParams,"object:uploadFiles",true);
          // Only an ok status reaches the page; for any other status the form is simply enabled
          // again.
          if (outParams["status"].Equals("ok")) {
            string[] ids=(string[])(outParams["ids"]);
            string[] names=(string[])(outParams["names"]);
            int idLen=ids.Length;
            string idString="";
            string nameString="";
            string sep="";
            // Joins with ":" and adds no trailing separator, so ids {"4","7"} give "4:7". Names is
            // indexed by the ids length, so it must hold at least as many entries.
            for (int i=0;i<idLen;i++) {
              idString+=sep + ids[i];
              nameString+=sep + names[i];
              sep=":";
            }
            mshtml.HTMLDocument doc=(mshtml.HTMLDocument)(form.ieControl.Document);
            // Both strings are escaped for JavaScript, so quotes in file names cannot end the
            // single-quoted literals early.
            doc.parentWindow.execScript("dropFinished('" + HttpUtility.JavaScriptStringEncode(idString) + "','" + HttpUtility.JavaScriptStringEncode(nameString) + "')","javascript");
          }
        }
      } catch (Exception e) { MessageBox.Show("Exception (34): " + e.Message); }
      finally { form.Enabled=true; }
    }
  }
}
