/*
 * Wraps a native library for managed callers: it translates the FileInf enums both ways, runs file
 * system work through System.IO, and exposes native structs as properties that read and write
 * fixed byte offsets. In FileSys, each short overload fills in an empty exclude list and no
 * progress sink, and the full form builds an item list with ListItems or ListFile. ForEachItem
 * then runs one action per item, catching failures and reporting progress. Rapi holds no state and
 * asks NativeMethods.RapiInstance() for the native object on every call. The ProcessInfo,
 * SpawnInfo and WinInfo objects own a block from NativeMethods.@new and must not be used after
 * Dispose.
 */
namespace DILibClr
{
  using System;
  using System.Collections.Generic;
  using System.Diagnostics;
  using System.IO;
  using System.Runtime.InteropServices;

  public partial class FileInf : IDisposable
  {
    /// <summary>
    /// Matches by enum name rather than by number, so the two enums need not share numeric values;
    /// eUNKNOWN_TYPE, or any cast value outside the enum, becomes eNORMAL on the native side.
    /// </summary>
    public static DILib.FileInf.Type Cnvrt(FileInf.Type eVal)
    {
      DILib.FileInf.Type eRet;
      switch (eVal)
      {
        case FileInf.Type.eARCHIVE:
          eRet = DILib.FileInf.Type.eARCHIVE;
          break;
        case FileInf.Type.eCOMPRESSED:
          eRet = DILib.FileInf.Type.eCOMPRESSED;
          break;
        case FileInf.Type.eDIRECTORY:
          eRet = DILib.FileInf.Type.eDIRECTORY;
          break;
        case FileInf.Type.eENCRYPTED:
          eRet = DILib.FileInf.Type.eENCRYPTED;
          break;
        case FileInf.Type.eHIDDEN:
          eRet = DILib.FileInf.Type.eHIDDEN;
          break;
        case FileInf.Type.eNORMAL:
          eRet = DILib.FileInf.Type.eNORMAL;
          break;
        case FileInf.Type.eOFFLINE:
          eRet = DILib.FileInf.Type.eOFFLINE;
          break;
        case FileInf.Type.eREAD_ONLY:
          eRet = DILib.FileInf.Type.eREAD_ONLY;
          break;
        case FileInf.Type.eSYSTEM:
          eRet = DILib.FileInf.Type.eSYSTEM;
          break;
        case FileInf.Type.eTEMPORARY:
          eRet = DILib.FileInf.Type.eTEMPORARY;
          break;
        default:
          eRet = DILib.FileInf.Type.eNORMAL;
          break;
      }
      return eRet;
    }
    /// <summary>
    /// eUNKNOWN_ACCESS_MODE and values outside the enum map to eREAD, e.g. (FileInf.AccessMode)7
    /// becomes DILib eREAD.
    /// </summary>
    public static DILib.FileInf.AccessMode Cnvrt(FileInf.AccessMode eVal)
    {
      DILib.FileInf.AccessMode eRet;
      switch (eVal)
      {
        case FileInf.AccessMode.eREAD:
          eRet = DILib.FileInf.AccessMode.eREAD;
          break;
        case FileInf.AccessMode.eWRITE:
          eRet = DILib.FileInf.AccessMode.eWRITE;
          break;
        case FileInf.AccessMode.eREAD_WRITE:
          eRet = DILib.FileInf.AccessMode.eREAD_WRITE;
          break;
        default:
          eRet = DILib.FileInf.AccessMode.eREAD;
          break;
      }
      return eRet;
    }
    /// <summary>
    /// eUNKNOWN_OPEN_MODE and values outside the enum map to eCREATE_NEW.
    /// </summary>
    public static DILib.FileInf.OpenMode Cnvrt(FileInf.OpenMode eVal)
    {
      DILib.FileInf.OpenMode eRet;
      switch (eVal)
      {
        case FileInf.OpenMode.eCREATE_NEW:
          eRet = DILib.FileInf.OpenMode.eCREATE_NEW;
          break;
        case FileInf.OpenMode.eCREATE_ALWAYS:
          eRet = DILib.FileInf.OpenMode.eCREATE_ALWAYS;
          break;
        case FileInf.OpenMode.eOPEN_EXISTING:
          eRet = DILib.FileInf.OpenMode.eOPEN_EXISTING;
          break;
        case FileInf.OpenMode.eOPEN_ALWAYS:
          eRet = DILib.FileInf.OpenMode.eOPEN_ALWAYS;
          break;
        case FileInf.OpenMode.eTRUNCATE_EXISTING:
          eRet = DILib.FileInf.OpenMode.eTRUNCATE_EXISTING;
          break;
        default:
          eRet = DILib.FileInf.OpenMode.eCREATE_NEW;
          break;
      }
      return eRet;
    }
    /// <summary>
    /// A native value with no case becomes eUNKNOWN_TYPE, so the round trip is not symmetric:
    /// eUNKNOWN_TYPE goes to native eNORMAL and comes back as eNORMAL.
    /// </summary>
    public static FileInf.Type Cnvrt(DILib.FileInf.Type eVal)
    {
      FileInf.Type eRet;
      switch (eVal)
      {
        case DILib.FileInf.Type.eARCHIVE:
          eRet = FileInf.Type.eARCHIVE;
          break;
        case DILib.FileInf.Type.eCOMPRESSED:
          eRet = FileInf.Type.eCOMPRESSED;
          break;
        case DILib.FileInf.Type.eDIRECTORY:
          eRet = FileInf.Type.eDIRECTORY;
          break;
        case DILib.FileInf.Type.eENCRYPTED:
          eRet = FileInf.Type.eENCRYPTED;
          break;
        case DILib.FileInf.Type.eHIDDEN:
          eRet = FileInf.Type.eHIDDEN;
          break;
        case DILib.FileInf.Type.eNORMAL:
          eRet = FileInf.Type.eNORMAL;
          break;
        case DILib.FileInf.Type.eOFFLINE:
          eRet = FileInf.Type.eOFFLINE;
          break;
        case DILib.FileInf.Type.eREAD_ONLY:
          eRet = FileInf.Type.eREAD_ONLY;
          break;
        case DILib.FileInf.Type.eSYSTEM:
          eRet = FileInf.Type.eSYSTEM;
          break;
        case DILib.FileInf.Type.eTEMPORARY:
          eRet = FileInf.Type.eTEMPORARY;
          break;
        default:
          eRet = FileInf.Type.eUNKNOWN_TYPE;
          break;
      }
      return eRet;
    }
    /// <summary>
    /// Native values with no case become eUNKNOWN_ACCESS_MODE; a managed eUNKNOWN_ACCESS_MODE sent
    /// out and back returns as eREAD.
    /// </summary>
    public static FileInf.AccessMode Cnvrt(DILib.FileInf.AccessMode eVal)
    {
      FileInf.AccessMode eRet;
      switch (eVal)
      {
        case DILib.FileInf.AccessMode.eREAD:
          eRet = FileInf.AccessMode.eREAD;
          break;
        case DILib.FileInf.AccessMode.eWRITE:
          eRet = FileInf.AccessMode.eWRITE;
          break;
        case DILib.FileInf.AccessMode.eREAD_WRITE:
          eRet = FileInf.AccessMode.eREAD_WRITE;
          break;
        default:
          eRet = FileInf.AccessMode.eUNKNOWN_ACCESS_MODE;
          break;
      }
      return eRet;
    }
    /// <summary>
    /// Native values with no case become eUNKNOWN_OPEN_MODE; a managed eUNKNOWN_OPEN_MODE sent out
    /// and back returns as eCREATE_NEW.
    /// </summary>
    public static FileInf.OpenMode Cnvrt(DILib.FileInf.OpenMode eVal)
    {
      FileInf.OpenMode eRet;
      switch (eVal)
      {
        case DILib.FileInf.OpenMode.eCREATE_NEW:
          eRet = FileInf.OpenMode.eCREATE_NEW;
          break;
        case DILib.FileInf.OpenMode.eCREATE_ALWAYS:
          eRet = FileInf.OpenMode.eCREATE_ALWAYS;
          break;
        case DILib.FileInf.OpenMode.eOPEN_EXISTING:
          eRet = FileInf.OpenMode.eOPEN_EXISTING;
          break;
        case DILib.FileInf.OpenMode.eOPEN_ALWAYS:
          eRet = FileInf.OpenMode.eOPEN_ALWAYS;
          break;
        case DILib.FileInf.OpenMode.eTRUNCATE_EXISTING:
          eRet = FileInf.OpenMode.eTRUNCATE_EXISTING;
          break;
        default:
          eRet = FileInf.OpenMode.eUNKNOWN_OPEN_MODE;
          break;
      }
      return eRet;
    }
    /// <summary>
    /// The native object is released only when disposing is true; a call with false does nothing.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      if (disposing)
      {
        FreeNative();
      }
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    private unsafe void FreeNative()
    {
      NativeMethods.delete(m_pstcFileInf);
    }
    /// <summary>
    /// Native FileInf owned by this wrapper and passed to the native delete by FreeNative.
    /// </summary>
    private unsafe DILib.FileInf* m_pstcFileInf;
    /// <summary>
    /// Zero is the unknown value, so default(AccessMode) reads as unknown and converts to native
    /// eREAD.
    /// </summary>
    public enum AccessMode
    {
      eREAD = 1,
      eREAD_WRITE = 3,
      eUNKNOWN_ACCESS_MODE = 0,
      eWRITE = 2
    }

    /// <summary>
    /// Zero is the unknown value, so default(OpenMode) converts to native eCREATE_NEW.
    /// </summary>
    public enum OpenMode
    {
      eCREATE_ALWAYS = 2,
      eCREATE_NEW = 1,
      eOPEN_ALWAYS = 4,
      eOPEN_EXISTING = 3,
      eTRUNCATE_EXISTING = 5,
      eUNKNOWN_OPEN_MODE = 0
    }

    /// <summary>
    /// Zero is the unknown value, so default(Type) converts to native eNORMAL.
    /// </summary>
    public enum Type
    {
      eARCHIVE = 1,
      eCOMPRESSED = 2,
      eDIRECTORY = 3,
      eENCRYPTED = 4,
      eHIDDEN = 5,
      eNORMAL = 6,
      eOFFLINE = 7,
      eREAD_ONLY = 8,
      eSYSTEM = 9,
      eTEMPORARY = 10,
      eUNKNOWN_TYPE = 0
    }
  }

  public partial class FileFind : IDisposable
  {
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      if (disposing)
      {
        FreeNative();
      }
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    private unsafe void FreeNative()
    {
      NativeMethods.delete(m_pstcFileFind);
    }
    /// <summary>
    /// Native FileFind owned by this wrapper and passed to the native delete by FreeNative.
    /// </summary>
    private unsafe DILib.FileFind* m_pstcFileFind;
  }

  public partial class FileSys : IDisposable
  {
    /// <summary>
    /// FileSys has no fields, so there is nothing to set up here and nothing for FreeNative to
    /// release; all the work runs in static helpers on the paths passed in.
    /// </summary>
    public FileSys()
    {
    }
    private void FreeNative()
    {
    }
    /// <summary>
    /// Each shorter overload forwards to the full form with string.Empty as the exclude list and
    /// null as the progress sink, so no progress is reported.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool ClearDirectory(string strPath, FileSys.DeleteMode eDepth)
    {
      return ClearDirectory(strPath, eDepth, string.Empty, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool ClearDirectory(string strPath, FileSys.DeleteMode eDepth, string strExcludeList)
    {
      return ClearDirectory(strPath, eDepth, strExcludeList, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool DeleteDirectory(string strPath, FileSys.DeleteMode eDepth)
    {
      return DeleteDirectory(strPath, eDepth, string.Empty, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool DeleteDirectory(string strPath, FileSys.DeleteMode eDepth, string strExcludeList)
    {
      return DeleteDirectory(strPath, eDepth, strExcludeList, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool DeleteFile(string strPath)
    {
      return DeleteFile(strPath, string.Empty, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool DeleteFile(string strPath, string strExcludeList)
    {
      return DeleteFile(strPath, strExcludeList, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool CopyFile(string strSrc, string strDst)
    {
      return CopyFile(strSrc, strDst, string.Empty, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool CopyFile(string strSrc, string strDst, string strExcludeList)
    {
      return CopyFile(strSrc, strDst, strExcludeList, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool CopyDir(string strSrc, string strDst, FileSys.RecurseDepth eDepth)
    {
      return CopyDir(strSrc, strDst, eDepth, string.Empty, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool CopyDir(string strSrc, string strDst, FileSys.RecurseDepth eDepth, string strExcludeList)
    {
      return CopyDir(strSrc, strDst, eDepth, strExcludeList, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool RenameFile(string strSrc, string strDst)
    {
      return RenameFile(strSrc, strDst, string.Empty, null);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool RenameFile(string strSrc, string strDst, string strExcludeList)
    {
      return RenameFile(strSrc, strDst, strExcludeList, null);
    }
    /// <summary>
    /// Deletes the files of strPath and, with eDEEP, its folders with all they hold; strPath stays.
    /// Items named in strExcludeList (';' between names, any case) are left alone.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool ClearDirectory(string strPath, FileSys.DeleteMode eDepth, string strExcludeList, IProgress clsProgress)
    {
      return ForEachItem(strPath, clsProgress, delegate
      {
        // With eDEEP, folders are listed but not their contents (the third argument is false),
        // because Directory.Delete with recursive true removes each folder whole; listing the
        // contents too would make their deletes fail after the parent is gone. With eSHALLOW, only
        // files are listed and every subfolder stays.
        return ListItems(strPath, eDepth == FileSys.DeleteMode.eDEEP, false, strExcludeList);
      }, delegate(string strItem)
      {
        // The listed entry may be a file or a folder, and each needs its own delete call.
        if (Directory.Exists(strItem))
        {
          Directory.Delete(strItem, true);
        }
        else
        {
          System.IO.File.Delete(strItem);
        }
      });
    }
    /// <summary>
    /// Clears strPath, then deletes it; where anything is left in it, it stays and that is a failure.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool DeleteDirectory(string strPath, FileSys.DeleteMode eDepth, string strExcludeList, IProgress clsProgress)
    {
      // Clearing first is what lets the non-recursive Delete below succeed; the clear result is
      // kept, so an item that fails in the clear makes the call false even if strPath is later
      // removed.
      bool bOk = ClearDirectory(strPath, eDepth, strExcludeList, clsProgress);
      try
      {
        // Passing false means excluded items, and subfolders left by eSHALLOW, make this throw
        // instead of being removed, and the call returns false.
        Directory.Delete(strPath, false);
      }
      catch (Exception ex)
      {
        Debug.WriteLine(ex);
        bOk = false;
      }
      return bOk;
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool DeleteFile(string strPath, string strExcludeList, IProgress clsProgress)
    {
      // The list is strPath alone, or empty when its own name is excluded, in which case nothing
      // happens and the result is true.
      return ForEachItem(strPath, clsProgress, delegate { return ListFile(strPath, strExcludeList); }, delegate(string strItem)
      {
        // File.Delete does not throw for a missing file, so this explicit throw is what turns a
        // missing strPath into a false result.
        if (!System.IO.File.Exists(strItem))
        {
          throw new FileNotFoundException(strItem);
        }
        System.IO.File.Delete(strItem);
      });
    }
    /// <summary>
    /// Overwrites strDst.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool CopyFile(string strSrc, string strDst, string strExcludeList, IProgress clsProgress)
    {
      // strDst is the full target file path, not a folder; the copy overwrites any file already
      // there.
      return ForEachItem(strSrc, clsProgress, delegate { return ListFile(strSrc, strExcludeList); }, delegate(string strItem)
      {
        System.IO.File.Copy(strItem, strDst, true);
      });
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool RenameFile(string strSrc, string strDst, string strExcludeList, IProgress clsProgress)
    {
      // File.Move has no overwrite here, so an existing strDst throws and the call returns false.
      return ForEachItem(strSrc, clsProgress, delegate { return ListFile(strSrc, strExcludeList); }, delegate(string strItem)
      {
        System.IO.File.Move(strItem, strDst);
      });
    }
    /// <summary>
    /// Copies the files of strSrc into strDst, making it where needed, and with eDEEP its folders all
    /// the way down.
    /// </summary>
    [return: MarshalAs(UnmanagedType.U1)]
    public virtual bool CopyDir(string strSrc, string strDst, FileSys.RecurseDepth eDepth, string strExcludeList, IProgress clsProgress)
    {
      // bDeep feeds both the folders flag and the recursion flag of ListItems, so a shallow copy
      // takes only the top-level files and a deep one takes every folder and file below strSrc.
      bool bDeep = eDepth == FileSys.RecurseDepth.eDEEP;
      return ForEachItem(strSrc, clsProgress, delegate
      {
        List<string> lstItems = ListItems(strSrc, bDeep, bDeep, strExcludeList);
        // strDst is made after the listing, so a strDst inside strSrc never shows up in its own
        // copy list, and a listing that throws leaves strDst uncreated.
        Directory.CreateDirectory(strDst);
        return lstItems;
      }, delegate(string strItem)
      {
        // Items keep their path relative to strSrc, e.g. strSrc "C:\a", item "C:\a\b\c.txt":
        // Substring gives "\b\c.txt", TrimStart gives "b\c.txt", and Combine puts it under strDst.
        // The trim is needed because Combine would return a rooted second part as is.
        string strTo = Path.Combine(strDst, strItem.Substring(strSrc.Length).TrimStart(Path.DirectorySeparatorChar));
        if (Directory.Exists(strItem))
        {
          // ListItems puts each folder before what it holds, so the folder exists by the time its
          // files are copied into it.
          Directory.CreateDirectory(strTo);
        }
        else
        {
          System.IO.File.Copy(strItem, strTo, true);
        }
      });
    }
    /// <summary>
    /// Handles each item that fnList gives and reports the percentage done before each; 100 at the
    /// end. False where the list or an item fails.
    /// </summary>
    private static bool ForEachItem(string strPath, IProgress clsProgress, Func<List<string>> fnList, Action<string> fnItem)
    {
      // Starts true; any failure sets it false, but the remaining items are still handled.
      bool bOk = true;
      // Starting with an empty list means a failed fnList skips the loop, yet still reports 100
      // and returns false.
      List<string> lstItems = new List<string>();
      try
      {
        lstItems = fnList();
      }
      catch (Exception ex)
      {
        Debug.WriteLine(ex);
        bOk = false;
      }
      for (int i = 0; i < lstItems.Count; i++)
      {
        if (clsProgress != null)
        {
          // Integer percentage before the item is handled, e.g. with 4 items it reports 0, 25, 50
          // and 75; the item being handled is passed with it.
          clsProgress.OnSetProgress(i * 100 / lstItems.Count, lstItems[i]);
        }
        try
        {
          fnItem(lstItems[i]);
        }
        catch (Exception ex)
        {
          Debug.WriteLine(ex);
          bOk = false;
        }
      }
      if (clsProgress != null)
      {
        // Reported even when the list was empty or something failed, with strPath rather than the
        // last item.
        clsProgress.OnSetProgress(100, strPath);
      }
      return bOk;
    }
    /// <summary>
    /// The files of strPath, with bFolders its folders too, each folder followed by what it holds
    /// where bDeep; names in strExcludeList are left out.
    /// </summary>
    private static List<string> ListItems(string strPath, bool bFolders, bool bDeep, string strExcludeList)
    {
      List<string> lstItems = new List<string>();
      // Directory.GetFileSystemEntries throws for a missing strPath, and ForEachItem turns that
      // into a false result.
      foreach (string strItem in Directory.GetFileSystemEntries(strPath))
      {
        bool bFolder = Directory.Exists(strItem);
        // The exclude test covers folders too, and the recursion sits inside this branch, so an
        // excluded folder hides everything under it.
        if ((bFolders || !bFolder) && !IsExcluded(strItem, strExcludeList))
        {
          lstItems.Add(strItem);
          if (bFolder && bDeep)
          {
            // Depth first: a folder's contents come right after the folder and before its next
            // sibling.
            lstItems.AddRange(ListItems(strItem, bFolders, bDeep, strExcludeList));
          }
        }
      }
      return lstItems;
    }
    /// <summary>
    /// strPath alone, or nothing where strExcludeList names it.
    /// </summary>
    private static List<string> ListFile(string strPath, string strExcludeList)
    {
      List<string> lstItems = new List<string>();
      if (!IsExcluded(strPath, strExcludeList))
      {
        lstItems.Add(strPath);
      }
      return lstItems;
    }
    /// <summary>
    /// Whether strExcludeList (';' between names) holds the name of strPath, in any case.
    /// </summary>
    private static bool IsExcluded(string strPath, string strExcludeList)
    {
      // Names are split on ';' with no trimming and are compared only with the last part of
      // strPath, so "a.txt; b.txt" does not exclude "b.txt" (the second name starts with a space),
      // and "sub\x.txt" never matches. A null strExcludeList throws here, which ForEachItem turns
      // into false.
      return Array.FindIndex(strExcludeList.Split(';'), delegate(string strName)
      {
        // The comparison is ordinal and ignores case, so "KEEP.TXT" excludes "keep.txt".
        return string.Equals(strName, Path.GetFileName(strPath), StringComparison.OrdinalIgnoreCase);
      }) >= 0;
    }
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      if (disposing)
      {
        FreeNative();
      }
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    /// <summary>
    /// eDEEP is zero, so a default-initialized DeleteMode deletes deep.
    /// </summary>
    public enum DeleteMode
    {
      eDEEP = 0,
      eSHALLOW = 1
    }

    /// <summary>
    /// eDEEP is zero, so a default-initialized RecurseDepth copies deep.
    /// </summary>
    public enum RecurseDepth
    {
      eDEEP = 0,
      eSHALLOW = 1
    }
  }

  public partial class File : IDisposable
  {
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      if (disposing)
      {
        FreeNative();
      }
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
    private unsafe void FreeNative()
    {
      NativeMethods.delete(m_pclsFile);
    }
    /// <summary>
    /// Native File owned by this wrapper and passed to the native delete by FreeNative.
    /// </summary>
    private unsafe DILib.File* m_pclsFile;
  }

  /// <summary>
  /// Every Rapi object acts on the one native object returned by NativeMethods.RapiInstance(),
  /// since none of them stores a pointer of its own.
  /// </summary>
  public class Rapi : IDisposable
  {
    public Rapi()
    {
    }
    private void FreeNative()
    {
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool OpenConnection()
    {
      // The native result is returned as is; any error detail comes from GetLastDeviceError or
      // GetLastRAPIError.
      return NativeMethods.RapiOpenConnection(NativeMethods.RapiInstance());
    }
    public unsafe void CloseConnection()
    {
      NativeMethods.RapiCloseConnection(NativeMethods.RapiInstance());
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool WaitForConnection(int nMilliSec)
    {
      // nMilliSec is passed to the native wait unchanged.
      return NativeMethods.RapiWaitForConnection(NativeMethods.RapiInstance(), nMilliSec);
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool IsConnected()
    {
      return NativeMethods.RapiIsConnected(NativeMethods.RapiInstance());
    }
    public unsafe void SignalNoConnection()
    {
      NativeMethods.RapiSignalNoConnection(NativeMethods.RapiInstance());
    }
    public unsafe int GetLastDeviceError()
    {
      return NativeMethods.RapiGetLastDeviceError(NativeMethods.RapiInstance());
    }
    public unsafe int GetLastRAPIError()
    {
      return NativeMethods.RapiGetLastRAPIError(NativeMethods.RapiInstance());
    }
    [return: MarshalAs(UnmanagedType.U1)]
    public unsafe bool GetScreenDimensions(int* rnWidth, int* rnHeight)
    {
      // rnWidth and rnHeight must point to writable ints, e.g. locals whose addresses are taken
      // with &, or pinned fields.
      return NativeMethods.RapiGetScreenDimensions(NativeMethods.RapiInstance(), rnWidth, rnHeight);
    }
    public static unsafe implicit operator DILib.Rapi*(Rapi arg)
    {
      // arg is never read, so converting any Rapi, even null, yields the shared native instance.
      return NativeMethods.RapiInstance();
    }
    /// <summary>
    /// FreeNative is empty, so Dispose releases no native resource and leaves the shared instance
    /// untouched.
    /// </summary>
    protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
    {
      if (disposing)
      {
        FreeNative();
      }
    }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Each property reads or writes raw memory at a fixed offset in the block made by the
    /// constructor, with no marshaling, so the offsets must match the native layout exactly.
    /// </summary>
    public class ProcessInfo : IDisposable
    {
      /// <summary>
      /// Allocates 552 bytes: eight 4-byte fields, 256 UTF-16 chars of ExeFile at offset 32, then two
      /// 4-byte fields at 544 and 548.
      /// </summary>
      public unsafe ProcessInfo()
      {
        m_pstcProcInf = (DIProcessInfo*)NativeMethods.@new(552u);
      }
      private unsafe void FreeNative()
      {
        NativeMethods.delete(m_pstcProcInf);
        // Clearing the pointer after delete keeps the object from holding the address of freed
        // memory.
        m_pstcProcInf = null;
      }
      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        if (disposing)
        {
          FreeNative();
        }
      }
      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
      public unsafe uint UsageCnt
      {
        // UsageCnt sits at offset 0; the next seven fields follow at 4-byte steps up to 28.
        get { return *(uint*)m_pstcProcInf; }
        set { *(uint*)m_pstcProcInf = value; }
      }
      public unsafe uint ProcessID
      {
        get { return *(uint*)((byte*)m_pstcProcInf + 4); }
        set { *(uint*)((byte*)m_pstcProcInf + 4) = value; }
      }
      public unsafe uint DefaultHeapID
      {
        get { return *(uint*)((byte*)m_pstcProcInf + 8); }
        set { *(uint*)((byte*)m_pstcProcInf + 8) = value; }
      }
      public unsafe uint ModuleID
      {
        get { return *(uint*)((byte*)m_pstcProcInf + 12); }
        set { *(uint*)((byte*)m_pstcProcInf + 12) = value; }
      }
      public unsafe uint ThreadCnt
      {
        get { return *(uint*)((byte*)m_pstcProcInf + 16); }
        set { *(uint*)((byte*)m_pstcProcInf + 16) = value; }
      }
      public unsafe uint ParentProcessID
      {
        get { return *(uint*)((byte*)m_pstcProcInf + 20); }
        set { *(uint*)((byte*)m_pstcProcInf + 20) = value; }
      }
      public unsafe int BaseClassPriority
      {
        // This is the only signed field in the block; the others are read as uint.
        get { return *(int*)((byte*)m_pstcProcInf + 24); }
        set { *(int*)((byte*)m_pstcProcInf + 24) = value; }
      }
      public unsafe uint Flags
      {
        get { return *(uint*)((byte*)m_pstcProcInf + 28); }
        set { *(uint*)((byte*)m_pstcProcInf + 28) = value; }
      }
      public unsafe string ExeFile
      {
        // new string(char*) reads UTF-16 units up to the first '\0', which the setter always
        // leaves inside the 256-char field.
        get { return new string((char*)((byte*)m_pstcProcInf + 32)); }
        set
        {
          // ToTCHAR supplies the source characters for the copy and is disposed as soon as
          // wcsncpy_s returns.
          using (ToTCHAR tchar = new ToTCHAR(value))
          {
            // At most 255 chars are copied, leaving the 256-char ExeFile field room for its
            // terminator, which keeps writes below offset 544.
            NativeMethods.wcsncpy_s((char*)((byte*)m_pstcProcInf + 32), 256u, tchar, 255u);
          }
        }
      }
      public unsafe uint ExeBaseAddress
      {
        // Offset 544 is 32 + 256 * 2, the first byte after ExeFile.
        get { return *(uint*)((byte*)m_pstcProcInf + 544); }
        set { *(uint*)((byte*)m_pstcProcInf + 544) = value; }
      }
      public unsafe uint AccessKey
      {
        // Offset 548 holds the last 4 bytes of the 552-byte block.
        get { return *(uint*)((byte*)m_pstcProcInf + 548); }
        set { *(uint*)((byte*)m_pstcProcInf + 548) = value; }
      }
      private unsafe DIProcessInfo* m_pstcProcInf;
    }

    public class SpawnInfo : IDisposable
    {
      /// <summary>
      /// Allocates 652 bytes: 256 UTF-16 chars of ExePath at offset 140 end the native struct.
      /// </summary>
      public unsafe SpawnInfo()
      {
        m_pstcInf = (DISpawnInfo*)NativeMethods.@new(652u);
      }
      private unsafe void FreeNative()
      {
        NativeMethods.delete(m_pstcInf);
        m_pstcInf = null;
      }
      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        if (disposing)
        {
          FreeNative();
        }
      }
      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
      public unsafe uint MaxWaitTime
      {
        // MaxWaitTime, ExitCode and ErrorCode take offsets 0, 4 and 8; no property reaches bytes
        // 12 to 139.
        get { return *(uint*)m_pstcInf; }
        set { *(uint*)m_pstcInf = value; }
      }
      public unsafe uint ExitCode
      {
        get { return *(uint*)((byte*)m_pstcInf + 4); }
        set { *(uint*)((byte*)m_pstcInf + 4) = value; }
      }
      public unsafe uint ErrorCode
      {
        get { return *(uint*)((byte*)m_pstcInf + 8); }
        set { *(uint*)((byte*)m_pstcInf + 8) = value; }
      }
      public unsafe string ExePath
      {
        // Reads UTF-16 units up to the first '\0', which the setter keeps within the field.
        get { return new string((char*)((byte*)m_pstcInf + 140)); }
        set
        {
          using (ToTCHAR tchar = new ToTCHAR(value))
          {
            // At most 255 chars are copied, leaving the 256-char ExePath field at offset 140 room
            // for its terminator.
            NativeMethods.wcsncpy_s((char*)((byte*)m_pstcInf + 140), 256u, tchar, 255u);
          }
        }
      }
      /// <summary>
      /// Native block owned by this wrapper; null after Dispose.
      /// </summary>
      private unsafe DISpawnInfo* m_pstcInf;
    }

    public class WinInfo : IDisposable
    {
      public unsafe WinInfo()
      {
        // 520 bytes: ProcessID at 0, ProcessHandle at 4, then 256 UTF-16 chars of WindowLabel from
        // 8, since 8 + 256 * 2 = 520.
        m_pstcWinInfo = (DIWinInfo*)NativeMethods.@new(520u);
      }
      private unsafe void FreeNative()
      {
        NativeMethods.delete(m_pstcWinInfo);
        m_pstcWinInfo = null;
      }
      protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
      {
        if (disposing)
        {
          FreeNative();
        }
      }
      public void Dispose()
      {
        Dispose(true);
        GC.SuppressFinalize(this);
      }
      public unsafe uint ProcessID
      {
        get { return *(uint*)m_pstcWinInfo; }
        set { *(uint*)m_pstcWinInfo = value; }
      }
      public unsafe uint ProcessHandle
      {
        get { return *(uint*)((byte*)m_pstcWinInfo + 4); }
        set { *(uint*)((byte*)m_pstcWinInfo + 4) = value; }
      }
      public unsafe string WindowLabel
      {
        // Reads UTF-16 units up to the first '\0', which the setter keeps within the label field.
        get { return new string((char*)((byte*)m_pstcWinInfo + 8)); }
        set
        {
          using (ToTCHAR tchar = new ToTCHAR(value))
          {
            // At most 255 chars are copied, leaving room for the terminator in the 256-char label
            // field that starts at offset 8 and runs to byte 520.
            NativeMethods.wcsncpy_s((char*)((byte*)m_pstcWinInfo + 8), 256u, tchar, 255u);
          }
        }
      }
      /// <summary>
      /// Native block owned by this wrapper; null after Dispose.
      /// </summary>
      private unsafe DIWinInfo* m_pstcWinInfo;
    }
  }
}
