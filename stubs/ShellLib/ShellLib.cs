// Stand-in for ShellLib, the outside library of shell-extension interfaces and Win32 menu helpers
// that the shell extension is written against (not served by any registry). Only the members the
// extension uses, plus GetMenuItems for the Explorer stand-in. Menus live in memory, each under a
// unique non-zero handle; DragQueryFile reads a real DROPFILES block.
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace ShellLib
{
  [StructLayout(LayoutKind.Sequential)]
  public struct LPCSHCOLUMNINIT
  {
    public uint dwFlags;
    public uint dwReserved;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string wszFolder;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct SHCOLUMNINFO
  {
    public Guid fmtid;
    public uint pid;
    public ushort vt;
    public uint fmt;
    public uint cChars;
    public uint csFlags;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
    public string wszTitle;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
    public string wszDescription;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct LPCSHCOLUMNID
  {
    public Guid fmtid;
    public uint pid;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct LPCSHCOLUMNDATA
  {
    public uint dwFlags;
    public uint dwFileAttributes;
    public uint dwReserved;
    [MarshalAs(UnmanagedType.LPWStr)]
    public string pwszExt;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string wszFile;
  }

  /// <summary>IColumnProvider: the shell asks it for extra columns of a folder's details view.</summary>
  public abstract class ColumnProvider
  {
    public abstract int Initialize(LPCSHCOLUMNINIT psci);
    public abstract int GetColumnInfo(int dwIndex, out SHCOLUMNINFO psci);
    public abstract int GetItemData(LPCSHCOLUMNID pscid, LPCSHCOLUMNDATA pscd, out object pvarData);
  }

  public interface IShellExtInit
  {
    int Initialize(IntPtr pidlFolder, IntPtr lpdobj, uint hKeyProgID);
  }

  public interface IContextMenu
  {
    int QueryContextMenu(HMenu hMenu, int iMenu, int idCmdFirst, int idCmdLast, CMF uFlags);
    void InvokeCommand(IntPtr pici);
    void GetCommandString(int idCmd, uint uFlags, int pwReserved, StringBuilder commandString, int cchMax);
  }

  public interface IShellIconOverlayIdentifier
  {
    int IsMemberOf(string path, uint attributes);
    int GetOverlayInfo(IntPtr iconFileBuffer, int iconFileBufferSize, out int iconIndex, out uint flags);
    int GetPriority(out int priority);
  }

  public interface IDataObject
  {
    int GetData(ref FORMATETC format, ref STGMEDIUM medium);
  }

  public struct HMenu
  {
    public IntPtr handle;

    public HMenu(IntPtr handle)
    {
      this.handle = handle;
    }
  }

  [Flags]
  public enum CMF : uint
  {
    CMF_NORMAL = 0x0,
    CMF_DEFAULTONLY = 0x1,
    CMF_VERBSONLY = 0x2,
    CMF_EXPLORE = 0x4,
    CMF_NOVERBS = 0x8,
    CMF_CANRENAME = 0x10,
    CMF_NODEFAULT = 0x20,
    CMF_INCLUDESTATIC = 0x40,
    CMF_EXTENDEDVERBS = 0x100,
    CMF_RESERVED = 0xffff0000
  }

  [Flags]
  public enum MFMENU : uint
  {
    MF_UNCHECKED = 0x0,
    MF_GRAYED = 0x1,
    MF_DISABLED = 0x2,
    MF_BITMAP = 0x4,
    MF_CHECKED = 0x8,
    MF_POPUP = 0x10,
    MF_BYPOSITION = 0x400,
    MF_SEPARATOR = 0x800
  }

  /// <summary>CMINVOKECOMMANDINFO: verb holds the command's offset from idCmdFirst.</summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct INVOKECOMMANDINFO
  {
    public int cbSize;
    public int fMask;
    public IntPtr hwnd;
    public int verb;
    public IntPtr parameters;
    public IntPtr directory;
    public int nShow;
    public int dwHotKey;
    public IntPtr hIcon;
  }

  /// <summary>One entry of a menu; for MF_POPUP, id is the submenu's handle.</summary>
  public class MenuItem
  {
    public MFMENU flags;
    public IntPtr id;
    public string text;
    public IntPtr bitmapUnchecked;
    public IntPtr bitmapChecked;
  }

  public class Helpers
  {
    private static Hashtable menus = new Hashtable();
    private static int lastHandle = 0;

    public static HMenu CreatePopupMenu()
    {
      lock (menus)
      {
        // Handles here are consecutive integers from 1 that only key the in-memory table, unlike a
        // Win32 HMENU, so they mean nothing to real user32 calls.
        IntPtr handle = new IntPtr(++lastHandle);
        menus[handle] = new ArrayList();
        return new HMenu(handle);
      }
    }

    public static ArrayList GetMenuItems(HMenu hMenu)
    {
      return (ArrayList) menus[hMenu.handle];
    }

    public static bool AppendMenu(HMenu hMenu, MFMENU uFlags, IntPtr uIDNewItem, string lpNewItem)
    {
      return InsertMenu(hMenu, int.MaxValue, uFlags | MFMENU.MF_BYPOSITION, uIDNewItem, lpNewItem);
    }

    /// <summary>Inserts at position uPosition (MF_BYPOSITION); past the end it appends.</summary>
    public static bool InsertMenu(HMenu hMenu, int uPosition, MFMENU uFlags, IntPtr uIDNewItem, string lpNewItem)
    {
      ArrayList items = GetMenuItems(hMenu);
      if (items == null) return false;
      MenuItem item = new MenuItem();
      item.flags = uFlags & ~MFMENU.MF_BYPOSITION;
      item.id = uIDNewItem;
      item.text = lpNewItem;
      // uPosition is taken as a position even when MF_BYPOSITION is absent, unlike Win32
      // InsertMenu, which then reads it as a command identifier (MF_BYCOMMAND).
      items.Insert(Math.Min(uPosition, items.Count), item);
      return true;
    }

    public static bool SetMenuItemBitmaps(HMenu hMenu, int uPosition, MFMENU uFlags, IntPtr hBitmapUnchecked, IntPtr hBitmapChecked)
    {
      ArrayList items = GetMenuItems(hMenu);
      if (items == null || uPosition >= items.Count) return false;
      // uFlags is ignored and uPosition is always a position, whereas Win32 SetMenuItemBitmaps
      // reads it as a command identifier unless MF_BYPOSITION is set.
      MenuItem item = (MenuItem) items[uPosition];
      item.bitmapUnchecked = hBitmapUnchecked;
      item.bitmapChecked = hBitmapChecked;
      return true;
    }

    /// <summary>The name of file iFile of a DROPFILES block, or with 0xFFFFFFFF the number of files.</summary>
    public static uint DragQueryFile(IntPtr hDrop, uint iFile, StringBuilder lpszFile, int cch)
    {
      if (hDrop == IntPtr.Zero) return 0;
      int offset = Marshal.ReadInt32(hDrop, 0);
      bool wide = Marshal.ReadInt32(hDrop, 16) != 0;
      uint index = 0;
      while (true)
      {
        IntPtr at = new IntPtr(hDrop.ToInt64() + offset);
        string name = wide ? Marshal.PtrToStringUni(at) : Marshal.PtrToStringAnsi(at);
        if (name.Length == 0) return (iFile == 0xFFFFFFFF) ? index : 0;
        if (index == iFile)
        {
          if (lpszFile == null) return (uint) name.Length;
          lpszFile.Length = 0;
          lpszFile.Append(name, 0, Math.Min(name.Length, cch - 1));
          return (uint) lpszFile.Length;
        }
        offset += wide ? (name.Length + 1) * 2 : Encoding.UTF8.GetByteCount(name) + 1;
        index++;
      }
    }
  }
}
