/*
 * Tests FileSys's directory clearing and deleting, its file delete, copy and rename, and its
 * directory copy, on a small tree built fresh for each test under a unique temporary root.
 * Exception names passed to the calls must survive the operation, and the results are checked on
 * disk. The test class itself serves as the IProgress sink, so progress calls during CopyDir are
 * recorded in order. A missing source makes every call return false.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DILibClr;
using Xunit;

/// <summary>
/// FileSys on a folder tree that each test makes: root holds a.txt, keep.txt and sub/, which holds
/// b.txt and keep.txt.
/// </summary>
public class FileSysTests : IDisposable, IProgress
{
    /// <summary>
    /// The tree sits in a tree folder under this root, so copies can go beside it and Dispose
    /// removes both.
    /// </summary>
    private readonly string         m_strRoot = Path.Combine (Path.GetTempPath (), Guid.NewGuid ().ToString ("N"));
    private readonly FileSys        m_clsFs = new FileSys ();
    private readonly List<int>      m_lstPrc = new List<int> ();
    private readonly List<string>   m_lstItems = new List<string> ();

    public FileSysTests ()
    {
        Directory.CreateDirectory (Path.Combine (m_strRoot, "tree", "sub"));
        foreach (string strFile in new[] { "a.txt", "keep.txt", "sub/b.txt", "sub/keep.txt" })
        {
            // Each file holds its own relative name, so reading a copy shows which file it came
            // from.
            System.IO.File.WriteAllText (Tree (strFile), strFile);
        }
    }

    public void Dispose ()
    {
        Directory.Delete (m_strRoot, true);
    }

    /// <summary>
    /// Every report is stored, percent and text in separate lists, in the order it arrives.
    /// </summary>
    void IProgress.OnSetProgress (int nPrc, string strText)
    {
        m_lstPrc.Add (nPrc);
        m_lstItems.Add (strText);
    }

    private string Tree (string strName)
    {
        return Path.Combine (m_strRoot, "tree", strName);
    }

    private string Root (string strName)
    {
        return Path.Combine (m_strRoot, strName);
    }

    [Fact]
    public void ClearDirectory ()
    {
        // KEEP.TXT matches keep.txt despite the case and survives. Shallow mode leaves sub in
        // place.
        Assert.True (m_clsFs.ClearDirectory (Tree (""), FileSys.DeleteMode.eSHALLOW, "KEEP.TXT"));
        Assert.Equal (new[] { Tree ("keep.txt") }, Directory.GetFiles (Tree ("")));
        Assert.True (Directory.Exists (Tree ("sub")));

        // Without exceptions a deep clear empties the folder, sub included, yet keeps the folder
        // itself.
        Assert.True (m_clsFs.ClearDirectory (Tree (""), FileSys.DeleteMode.eDEEP));
        Assert.Empty (Directory.GetFileSystemEntries (Tree ("")));
    }

    [Fact]
    public void DeleteDirectory ()
    {
        // Shallow delete fails on a folder that still holds sub, and sub is left as it was.
        Assert.False (m_clsFs.DeleteDirectory (Tree (""), FileSys.DeleteMode.eSHALLOW));
        Assert.True (Directory.Exists (Tree ("sub")));

        // With sub excepted, everything else is removed but the call reports false because the
        // folder remains.
        Assert.False (m_clsFs.DeleteDirectory (Tree (""), FileSys.DeleteMode.eDEEP, "sub"));
        Assert.Equal (new[] { Tree ("sub") }, Directory.GetFileSystemEntries (Tree ("")));

        Assert.True (m_clsFs.DeleteDirectory (Tree (""), FileSys.DeleteMode.eDEEP));
        Assert.False (Directory.Exists (Tree ("")));
    }

    [Fact]
    public void FileOperations ()
    {
        // Exception names are separated by semicolons. keep.txt is listed, so it stays and the
        // call still returns true.
        Assert.True (m_clsFs.DeleteFile (Tree ("keep.txt"), "a.txt;keep.txt"));
        Assert.True (System.IO.File.Exists (Tree ("keep.txt")));
        Assert.True (m_clsFs.DeleteFile (Tree ("keep.txt")));
        Assert.False (System.IO.File.Exists (Tree ("keep.txt")));

        // The copy overwrites the existing b.txt.
        Assert.True (m_clsFs.CopyFile (Tree ("a.txt"), Tree ("sub/b.txt")));
        Assert.Equal ("a.txt", System.IO.File.ReadAllText (Tree ("sub/b.txt")));

        // a.txtx doesn't match a.txt, so the rename goes ahead.
        Assert.True (m_clsFs.RenameFile (Tree ("a.txt"), Tree ("c.txt"), "a.txtx"));
        Assert.Equal ("a.txt", System.IO.File.ReadAllText (Tree ("c.txt")));
        Assert.False (System.IO.File.Exists (Tree ("a.txt")));
    }

    [Fact]
    public void CopyDir ()
    {
        // Shallow copy takes the two root files and not sub, giving two entries.
        Assert.True (m_clsFs.CopyDir (Tree (""), Root ("flat"), FileSys.RecurseDepth.eSHALLOW));
        Assert.Equal (2, Directory.GetFileSystemEntries (Root ("flat")).Length);
        Assert.Equal ("keep.txt", System.IO.File.ReadAllText (Root ("flat/keep.txt")));

        // Deep copy without keep.txt leaves a.txt, sub and sub/b.txt, three entries in all.
        Assert.True (m_clsFs.CopyDir (Tree (""), Root ("deep"), FileSys.RecurseDepth.eDEEP, "keep.txt"));
        Assert.Equal ("sub/b.txt", System.IO.File.ReadAllText (Root ("deep/sub/b.txt")));
        Assert.Equal (3, Directory.GetFileSystemEntries (Root ("deep"), "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void MissingSourceFails ()
    {
        Assert.False (m_clsFs.ClearDirectory (Root ("none"), FileSys.DeleteMode.eDEEP));
        Assert.False (m_clsFs.DeleteDirectory (Root ("none"), FileSys.DeleteMode.eDEEP));
        Assert.False (m_clsFs.DeleteFile (Root ("none")));
        Assert.False (m_clsFs.CopyFile (Root ("none"), Root ("x")));
        Assert.False (m_clsFs.RenameFile (Root ("none"), Root ("x")));
        Assert.False (m_clsFs.CopyDir (Root ("none"), Root ("x"), FileSys.RecurseDepth.eDEEP));
        // A failed CopyDir creates no destination folder.
        Assert.False (Directory.Exists (Root ("x")));
    }

    [Fact]
    public void ProgressReachesHundred ()
    {
        // sub holds two files, so the reports are 0, 50 and 100.
        Assert.True (m_clsFs.CopyDir (Tree ("sub"), Root ("copy"), FileSys.RecurseDepth.eDEEP, "", this));
        Assert.Equal (new[] { 0, 50, 100 }, m_lstPrc);
        // The third report, the one at 100, names the copied folder itself.
        Assert.Equal (Tree ("sub"), m_lstItems[2]);
        // Sorting makes the check independent of the order in which the two files were reported.
        m_lstItems.Sort (StringComparer.Ordinal);
        Assert.Equal (new[] { Tree ("sub"), Tree ("sub/b.txt"), Tree ("sub/keep.txt") }, m_lstItems);
    }
}
