// Stand-in for Internet Explorer's ActiveX control (AxSHDocVw.AxWebBrowser) and the parts of its
// mshtml document model that the browser-client window uses; Internet Explorer is Windows only.
// Navigate fetches the page over HTTP and shows its text; scripts are counted from the page's
// script tags; there is no script engine, so execScript records and prints the script. The
// page's part (window.open, a drop of files) is raised through OpenWindow and DropFiles.
using System;
using System.Collections;
using System.Drawing;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Windows.Forms;

namespace AxSHDocVw
{
  public class NewWindowEventArgs : EventArgs
  {
    public string url;
    public string name;
  }

  public delegate void NewWindowEventHandler(object sender, NewWindowEventArgs e);

  public class AxWebBrowser : Control
  {
    /// <summary>The page's window.external.</summary>
    public object ObjectForScripting;

    /// <summary>Raised for a window that the page opens.</summary>
    public event NewWindowEventHandler NewWindow;

    private mshtml.HTMLDocument document;
    private string pageText = "";

    public object Document
    {
      get { return document; }
    }

    public void Navigate(string url)
    {
      string html;
      try
      {
        WebClient client = new WebClient();
        client.Encoding = Encoding.UTF8;
        html = client.DownloadString(url);
      }
      catch (Exception e)
      {
        html = "Cannot open " + url + ": " + e.Message;
      }
      document = new mshtml.HTMLDocument(Regex.Matches(html, "<script[\\s>]", RegexOptions.IgnoreCase).Count);
      string text = Regex.Replace(html, "<(script|style|title)[\\s\\S]*?</\\1>|<[^>]*>", "", RegexOptions.IgnoreCase);
      pageText = HttpUtility.HtmlDecode(Regex.Replace(text, "\n\\s*\n+", "\n")).Trim();
      Console.WriteLine("page " + url + ":\n" + pageText);
      Invalidate();
    }

    /// <summary>The page's window.open(url, name).</summary>
    public void OpenWindow(string url, string name)
    {
      NewWindowEventArgs e = new NewWindowEventArgs();
      e.url = url;
      e.name = name;
      if (NewWindow != null) NewWindow(this, e);
    }

    /// <summary>Files dropped on the control, as the shell's drag and drop delivers them.</summary>
    public void DropFiles(string[] files)
    {
      DataObject data = new DataObject(DataFormats.FileDrop, files);
      OnDragDrop(new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      TextRenderer.DrawText(e.Graphics, pageText, Font, ClientRectangle, ForeColor, TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix);
    }
  }
}

namespace mshtml
{
  public class HTMLDocument
  {
    public HTMLWindow parentWindow;
    public HTMLElementCollection scripts = new HTMLElementCollection();

    public HTMLDocument(int scriptCount)
    {
      scripts.length = scriptCount;
      parentWindow = new HTMLWindow(this);
    }
  }

  public class HTMLWindow
  {
    public HTMLDocument document;
    /// <summary>Every script given to execScript, in order.</summary>
    public ArrayList executedScripts = ArrayList.Synchronized(new ArrayList());

    public HTMLWindow(HTMLDocument document)
    {
      this.document = document;
    }

    public object execScript(string code, string language)
    {
      Console.WriteLine("execScript (" + language + "): " + code);
      executedScripts.Add(code);
      return null;
    }
  }

  public class HTMLElementCollection
  {
    public int length;
  }
}
