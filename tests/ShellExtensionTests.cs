/*
 * Exercises the Explorer context-menu and lock-overlay extension through the ExplorerShell
 * helpers, with Service answering for one folder. The menu is built from the service's XML after a
 * connection check, with texts from getText. Entries run by starting the browser client, and a
 * background click sends the folder as parentPath. A disconnected service leaves the menu as it
 * was, the overlay follows a side file, and the COM unregister function removes the registry keys.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Explorer;
using Microsoft.Win32;
using ShellLib;
using velrito.winclient.WinClientShellExtensionContextMenu;
using Xunit;

namespace Security.Tests
{
  public class ShellExtensionTests
  {
    /// <summary>
    /// Four entries: Info in the Store submenu, and a separator whose MenuStructure "/Store" also
    /// lands in Store. Then a disabled Lock in Store/More and a top-level PDF entry whose Command
    /// holds ${FileName}.
    /// </summary>
    private const string menuXml = "<?xml version=\"1.0\"?><ContextMenuEntries>"
      + "<ContextMenuEntry><Text>Info</Text><ParameterIdentifier>parameter.Info</ParameterIdentifier><MenuStructure>Store</MenuStructure><Enabled>true</Enabled></ContextMenuEntry>"
      + "<ContextMenuEntry><Seperator>true</Seperator><MenuStructure>/Store</MenuStructure></ContextMenuEntry>"
      + "<ContextMenuEntry><Text>Lock</Text><MenuStructure>Store/More</MenuStructure><Enabled>false</Enabled></ContextMenuEntry>"
      + "<ContextMenuEntry><Text>PDF</Text><Command>show.do?file=${FileName}</Command><Enabled>true</Enabled></ContextMenuEntry>"
      + "</ContextMenuEntries>";

    private static string Folder(string name)
    {
      TestSetup.Ensure();
      string folder = TestSetup.root + "\\" + name;
      Directory.CreateDirectory(folder);
      return folder;
    }

    private static string Service(string action, Hashtable p, string folder)
    {
      switch (action)
      {
        case "system:isConnected": return "isConnected=true";
        case "object:getContextMenu": return menuXml;
        // One texts[] line per requested key, with the key's prefix replaced by "T:" so the menu
        // shows which key a text came from.
        case "system:getText": return "texts[]=" + ((string) p["textKeys"]).Replace(",", "\ntexts[]=").Replace("velrito.winclient.shellcontextmenu.", "T:");
        case "system:hasParameterAccessIdentifiers": return "hasIdentifiers=true,true,false,true,true,true";
        case "getSSOPortalUrl": return "ssoPortalUrl=http://127.0.0.1/portal/";
        case "object:getIdsFromFullPath":
          string path = (string) p["fullPath"];
          // The folder gets objectId 10. A file gets "1" plus the character five from the end of
          // its path, so a1.txt gives 11 and b2.txt gives 12, both in folder 10.
          return path == folder ? "objectId=10\nfolderId=1" : "objectId=1" + path[path.Length - 5] + "\nfolderId=10";
      }
      return "started=true";
    }

    private static HMenu Submenu(MenuItem popup)
    {
      // Only a popup item has a submenu, and its id is taken as the submenu's handle.
      Assert.Equal(MFMENU.MF_POPUP, popup.flags & MFMENU.MF_POPUP);
      return new HMenu(popup.id);
    }

    [Fact]
    public void ContextMenuShowsTheServicesEntriesAndRunsThem()
    {
      string folder = Folder("Projects");
      string[] paths = { folder + "\\a1.txt", folder + "\\b2.txt" };
      foreach (string path in paths) File.WriteAllText(path, "x");
      using (FakeClientExecute service = new FakeClientExecute((a, p) => Service(a, p, folder)))
      {
        WinClientShellExtensionContextMenuClass extension = new WinClientShellExtensionContextMenuClass();
        int result;
        HMenu menu = ExplorerShell.ShowContextMenu(extension, paths, out result);

        Assert.Equal(6, result);
        ArrayList items = Helpers.GetMenuItems(menu);
        // The menu holds six items before the extension runs, as the offline test shows. The four
        // added ones are a separator, the submenu titled by text key, PDF and another separator.
        Assert.Equal(10, items.Count);
        Assert.Equal(MFMENU.MF_SEPARATOR, ((MenuItem) items[6]).flags);
        Assert.Equal("T:AgceptIT", ((MenuItem) items[7]).text);
        Assert.NotEqual(IntPtr.Zero, ((MenuItem) items[7]).bitmapUnchecked);
        Assert.Equal("PDF", ((MenuItem) items[8]).text);
        Assert.NotEqual(IntPtr.Zero, ((MenuItem) items[8]).bitmapChecked);
        Assert.Equal(MFMENU.MF_SEPARATOR, ((MenuItem) items[9]).flags);
        ArrayList store = Helpers.GetMenuItems(Submenu((MenuItem) items[7]));
        Assert.Equal(new object[] { "Info", "----", "More" }, Array.ConvertAll(store.ToArray(), i => (object) ((MenuItem) i).text));
        Assert.Equal(MFMENU.MF_SEPARATOR, ((MenuItem) store[1]).flags);
        MenuItem locked = (MenuItem) Helpers.GetMenuItems(Submenu((MenuItem) store[2]))[0];
        // Enabled false gives a grayed and disabled item.
        Assert.Equal(MFMENU.MF_GRAYED | MFMENU.MF_DISABLED, locked.flags);
        Assert.Equal("Lock", locked.text);
        // The selected paths go to getContextMenu joined with '*'.
        Assert.Equal(folder + "\\a1.txt*" + folder + "\\b2.txt", service.Call("object:getContextMenu")["fullPath"]);

        service.actions.Clear();
        service.calls.Clear();
        ExplorerShell.Invoke(extension, ExplorerShell.FindEntry(menu, "PDF"));
        string callUrl = FakeClientExecute.Decode((string) service.Call("system:startBrowserClient")["callUrl"]);
        Assert.StartsWith("show.do?file=", callUrl);
        // ${FileName} became the paths joined with '|' and escaped twice; the 13 characters of
        // "show.do?file=" are cut off before decoding twice.
        Assert.Equal(paths[0] + "|" + paths[1], FakeClientExecute.Decode(FakeClientExecute.Decode(callUrl.Substring(13))));

        service.actions.Clear();
        service.calls.Clear();
        ExplorerShell.Invoke(extension, ExplorerShell.FindEntry(menu, "Info"));
        // The first lookup is the files' folder; the two files then give ids 11 and 12 with
        // folderId 10.
        Assert.Equal(folder, service.calls[0]["fullPath"]);
        Assert.Equal("executeAction.do?parameterIdentifier=parameter.Info&p=objectIds||11,12&p=objectId||11,12&p=folderId||10",
                     FakeClientExecute.Decode((string) service.Call("system:startBrowserClient")["callUrl"]));

        // Every entry of every right click shows the one bitmap: no new GDI handle per click.
        HMenu again = ExplorerShell.ShowContextMenu(new WinClientShellExtensionContextMenuClass(), paths, out result);
        // Item 8 of the new menu is PDF, whose bitmap must be the handle the first menu gave its
        // submenu item.
        Assert.Equal(((MenuItem) items[7]).bitmapUnchecked, ((MenuItem) Helpers.GetMenuItems(again)[8]).bitmapChecked);
      }
    }

    [Fact]
    public void BackgroundClickOpensTheFolder()
    {
      string folder = Folder("Background");
      using (FakeClientExecute service = new FakeClientExecute((a, p) => Service(a, p, folder)))
      {
        WinClientShellExtensionContextMenuClass extension = new WinClientShellExtensionContextMenuClass();
        int result;
        HMenu menu = ExplorerShell.ShowContextMenu(extension, folder, new string[0], out result);

        Hashtable request = service.Call("object:getContextMenu");
        Assert.Equal(folder, request["parentPath"]);
        Assert.False(request.ContainsKey("fullPath"));
        ExplorerShell.Invoke(extension, ExplorerShell.FindEntry(menu, "Info"));
        Assert.Equal("executeAction.do?parameterIdentifier=parameter.Info&p=folderId||10",
                     FakeClientExecute.Decode((string) service.Call("system:startBrowserClient")["callUrl"]));
      }
    }

    [Fact]
    public void NotConnectedGivesNoEntries()
    {
      string folder = Folder("Offline");
      File.WriteAllText(folder + "\\c.txt", "x");
      string user = Path.Combine(velrito.winclient.ClientExecuteUtils.ClientExecuteUtilsClass.getAppPath(), ".winclient.user");
      File.WriteAllText(user, "offline-user");
      try
      {
        using (FakeClientExecute service = new FakeClientExecute((a, p) => "isConnected=false"))
        {
          int result;
          HMenu menu = ExplorerShell.ShowContextMenu(new WinClientShellExtensionContextMenuClass(), new[] { folder + "\\c.txt" }, out result);
          // With isConnected=false, result is 0, the six starting items remain and nothing beyond
          // the connection check is asked.
          Assert.Equal(0, result);
          Assert.Equal(6, Helpers.GetMenuItems(menu).Count);
          Assert.Equal(new[] { "system:isConnected" }, service.actions);
        }
      }
      finally { File.Delete(user); }
    }

    [Fact]
    public void LockOverlayFollowsTheSideFile()
    {
      string folder = Folder("Overlay");
      // Side files are named after the file plus ".$$go$$", with LockState filled in as 1 or 0.
      string side = "<?xml version=\"1.0\"?><Object><GlobalObject><LockState>{0}</LockState><HasNotes>0</HasNotes></GlobalObject></Object>";
      File.WriteAllText(folder + "\\locked.txt.$$go$$", string.Format(side, 1));
      File.WriteAllText(folder + "\\open.txt.$$go$$", string.Format(side, 0));
      WinClientShellExtensionContextMenuClass extension = new WinClientShellExtensionContextMenuClass();

      // 0 for a file whose side file says LockState 1, 1 for an open file or one with no side
      // file. With 16, the directory attribute, even the locked file gets 1.
      Assert.Equal(0, extension.IsMemberOf(folder + "\\locked.txt", 32));
      Assert.Equal(1, extension.IsMemberOf(folder + "\\open.txt", 32));
      Assert.Equal(1, extension.IsMemberOf(folder + "\\plain.txt", 32));
      Assert.Equal(1, extension.IsMemberOf(folder + "\\locked.txt", 16));

      string icon = Path.Combine(TestSetup.root, "install") + "\\winclient\\locked.ico";
      // Bytes for the icon path and its terminator in UTF-16; the buffer has one byte more so a
      // limit of size + 1 still fits the string.
      int size = (icon.Length + 1) * 2;
      IntPtr buffer = Marshal.AllocHGlobal(size + 1);
      int index;
      uint flags;
      Marshal.WriteByte(buffer, 0, 0x41);
      // At exactly that limit the call returns 0 but leaves the buffer untouched, as the unchanged
      // 0x41 shows; one more lets it write the path, with flags 1.
      Assert.Equal(0, extension.GetOverlayInfo(buffer, size, out index, out flags));
      Assert.Equal(0x41, Marshal.ReadByte(buffer, 0));
      Assert.Equal(0, extension.GetOverlayInfo(buffer, size + 1, out index, out flags));
      Assert.Equal(icon, Marshal.PtrToStringUni(buffer));
      Assert.Equal(1u, flags);
      Marshal.FreeHGlobal(buffer);
      int priority;
      Assert.Equal(0, extension.GetPriority(out priority));
    }

    [Fact]
    public void UnregisterRemovesTheKeysAlsoWithoutAColumnHandlerKey()
    {
      TestSetup.Ensure();
      // Handler keys for files, folders and folder backgrounds; no column handler key is created.
      string[] keys = { "*\\shellex\\ContextMenuHandlers\\desk4web", "Folder\\shellex\\ContextMenuHandlers\\desk4web", "Directory\\Background\\shellex\\ContextMenuHandlers\\desk4web" };
      foreach (string key in keys) Registry.ClassesRoot.CreateSubKey(key).Close();
      string overlay = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Explorer\\ShellIconOverlayIdentifiers\\desk4web";
      Registry.LocalMachine.CreateSubKey(overlay).Close();

      // As regasm /unregister calls it.
      typeof(WinClientShellExtensionContextMenuClass).GetMethods(BindingFlags.NonPublic | BindingFlags.Static)
        .Single(m => m.IsDefined(typeof(ComUnregisterFunctionAttribute), false)).Invoke(null, new object[] { "" });
      foreach (string key in keys) Assert.Null(Registry.ClassesRoot.OpenSubKey(key));
      Assert.Null(Registry.LocalMachine.OpenSubKey(overlay));
    }
  }
}
