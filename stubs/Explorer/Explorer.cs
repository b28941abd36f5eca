// Stand-in for Windows Explorer's part with the shell extension (Explorer is Windows only):
//   Explorer [--invoke "<entry text>"] <path>...
//   Explorer [--invoke "<entry text>"] --background <folder>
// with Windows paths (Z:\...). It creates the extension, initializes it with the ID list of the
// folder that holds the paths and a data object holding the paths as CF_HDROP (for a click on
// the folder's background: that folder alone, no data object), asks for the context menu of a
// fresh menu with CMF_EXPLORE (none if Initialize failed), prints the menu tree, invokes the
// entry with the given text, then prints the lock overlay answers (IsMemberOf, GetOverlayInfo,
// GetPriority) for each path.
using System;
using System.Collections;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using ShellLib;
using velrito.winclient.WinClientShellExtensionContextMenu;

namespace Explorer
{
  /// <summary>The selection as the shell hands it on: CF_HDROP in a DROPFILES block.</summary>
  public class DropFilesDataObject : ShellLib.IDataObject
  {
    private string[] paths;

    public DropFilesDataObject(string[] paths)
    {
      this.paths = paths;
    }

    public int GetData(ref FORMATETC format, ref STGMEDIUM medium)
    {
      if (format.cfFormat != 15) return unchecked((int) 0x80040064); // DV_E_FORMATETC
      string list = String.Join("\0", paths) + "\0\0";
      IntPtr block = Marshal.AllocHGlobal(20 + list.Length * 2);
      Marshal.WriteInt32(block, 0, 20);  // pFiles
      Marshal.WriteInt64(block, 4, 0);   // pt
      Marshal.WriteInt32(block, 12, 0);  // fNC
      Marshal.WriteInt32(block, 16, 1);  // fWide
      Marshal.Copy(list.ToCharArray(), 0, new IntPtr(block.ToInt64() + 20), list.Length);
      medium.tymed = TYMED.TYMED_HGLOBAL;
      medium.unionmember = block;
      return 0;
    }
  }

  public class ExplorerShell
  {
    public const int idCmdFirst = 1;

    /// <summary>The shell32 stand-in's ID list of a folder: one item holding the path, then a
    /// zero cb. Free it with Marshal.FreeHGlobal.</summary>
    public static IntPtr IdList(string folder)
    {
      byte[] path = Encoding.UTF8.GetBytes(folder + "\0");
      IntPtr list = Marshal.AllocHGlobal(2 + path.Length + 2);
      Marshal.WriteInt16(list, 0, (short) (2 + path.Length));
      Marshal.Copy(path, 0, new IntPtr(list.ToInt64() + 2), path.Length);
      Marshal.WriteInt16(list, 2 + path.Length, 0);
      return list;
    }

    /// <summary>Initialize with the folder holding the selection and the selection, then
    /// QueryContextMenu on a new menu.</summary>
    public static HMenu ShowContextMenu(WinClientShellExtensionContextMenuClass extension, string[] paths, out int result)
    {
      return ShowContextMenu(extension, paths[0].Substring(0, paths[0].LastIndexOf('\\')), paths, out result);
    }

    /// <summary>The same for the folder given; with no paths, a click on its background.</summary>
    public static HMenu ShowContextMenu(WinClientShellExtensionContextMenuClass extension, string folder, string[] paths, out int result)
    {
      IntPtr pidlFolder = IdList(folder);
      IntPtr dataObject = paths.Length == 0 ? IntPtr.Zero : Marshal.GetIUnknownForObject(new DropFilesDataObject(paths));
      int initialized = ((IShellExtInit) extension).Initialize(pidlFolder, dataObject, 0);
      Marshal.FreeHGlobal(pidlFolder);
      HMenu menu = Helpers.CreatePopupMenu();
      // Explorer's own entries come first; the extension inserts its entries from position 6 on.
      foreach (string verb in new string[] { "Open", "Edit", "Print", null, "Cut", "Copy" })
      {
        Helpers.AppendMenu(menu, verb == null ? MFMENU.MF_SEPARATOR : MFMENU.MF_UNCHECKED, IntPtr.Zero, verb);
      }
      // An extension whose Initialize failed is left out of the menu.
      result = initialized < 0 ? 0 : ((IContextMenu) extension).QueryContextMenu(menu, 0, idCmdFirst, 0x7FFF, CMF.CMF_EXPLORE);
      return menu;
    }

    /// <summary>The command id of the entry with that text, or -1.</summary>
    public static int FindEntry(HMenu menu, string text)
    {
      foreach (MenuItem item in Helpers.GetMenuItems(menu))
      {
        if ((item.flags & MFMENU.MF_POPUP) != 0)
        {
          int id = FindEntry(new HMenu(item.id), text);
          if (id >= 0) return id;
        }
        else if (item.text == text && item.id.ToInt32() >= idCmdFirst && (item.flags & MFMENU.MF_SEPARATOR) == 0)
        {
          return item.id.ToInt32();
        }
      }
      return -1;
    }

    public static void Invoke(WinClientShellExtensionContextMenuClass extension, int commandId)
    {
      INVOKECOMMANDINFO ici = new INVOKECOMMANDINFO();
      ici.cbSize = Marshal.SizeOf(typeof(INVOKECOMMANDINFO));
      ici.verb = commandId - idCmdFirst;
      IntPtr pici = Marshal.AllocHGlobal(ici.cbSize);
      Marshal.StructureToPtr(ici, pici, false);
      ((IContextMenu) extension).InvokeCommand(pici);
      Marshal.FreeHGlobal(pici);
    }

    private static void Print(HMenu menu, string indent)
    {
      foreach (MenuItem item in Helpers.GetMenuItems(menu))
      {
        if ((item.flags & MFMENU.MF_SEPARATOR) != 0)
        {
          Console.WriteLine(indent + "--------");
          continue;
        }
        Console.WriteLine(indent + item.text
                          + ((item.flags & MFMENU.MF_GRAYED) != 0 ? " (disabled)" : "")
                          + (item.bitmapUnchecked != IntPtr.Zero ? " [icon]" : "")
                          + ((item.flags & MFMENU.MF_POPUP) != 0 ? " >" : ""));
        if ((item.flags & MFMENU.MF_POPUP) != 0) Print(new HMenu(item.id), indent + "    ");
      }
    }

    static int Main(string[] args)
    {
      int first = (args.Length > 1 && args[0] == "--invoke") ? 2 : 0;
      bool background = args.Length == first + 2 && args[first] == "--background";
      string[] paths = new string[background ? 0 : args.Length - first];
      Array.Copy(args, first, paths, 0, paths.Length);
      if (paths.Length == 0 && !background)
      {
        Console.WriteLine("usage: Explorer [--invoke \"<entry text>\"] <path>... | --background <folder>");
        return 2;
      }
      WinClientShellExtensionContextMenuClass extension = new WinClientShellExtensionContextMenuClass();
      int result;
      HMenu menu = background ? ShowContextMenu(extension, args[first + 1], paths, out result) : ShowContextMenu(extension, paths, out result);
      Console.WriteLine("=== context menu (QueryContextMenu returned " + result + ") ===");
      Print(menu, "");
      if (first == 2)
      {
        int id = FindEntry(menu, args[1]);
        Console.WriteLine("=== invoke \"" + args[1] + "\" ===");
        if (id < 0) Console.WriteLine("no such entry");
        else Invoke(extension, id);
      }
      if (paths.Length > 0) Console.WriteLine("=== lock overlay ===");
      foreach (string path in paths)
      {
        uint attributes = 0;
        try { attributes = (uint) File.GetAttributes(path); } catch (IOException) { }
        int member = extension.IsMemberOf(path, attributes);
        IntPtr buffer = Marshal.AllocHGlobal(520);
        Marshal.WriteInt16(buffer, 0, 0);
        int index, priority;
        uint flags;
        extension.GetOverlayInfo(buffer, 520, out index, out flags);
        extension.GetPriority(out priority);
        Console.WriteLine(path + ": " + (member == 0 ? "locked, overlay " + Marshal.PtrToStringUni(buffer) + ", priority " + priority : "no overlay"));
        Marshal.FreeHGlobal(buffer);
      }
      return 0;
    }
  }
}
