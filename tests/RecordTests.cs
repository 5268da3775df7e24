/*
 * Tests the managed records that wrap native structs, the conversions between the managed and
 * native FileInf enums, the time zone built from a native struct, the format request labels and
 * the image byte round trip. String properties are written and read back through the native
 * buffers, and enum values with no counterpart map to fixed defaults. Each Fact stands alone and
 * needs no device.
 */
using System.Drawing;
using DILibClr;
using Xunit;

/// <summary>
/// The records that mirror native structs, the enum conversions and the image bytes.
/// </summary>
public class RecordTests
{
    /// <summary>
    /// A long string is cut to fit with its terminator, and a second Dispose (here the using
    /// block's) frees nothing twice.
    /// </summary>
    [Fact]
    public void RapiRecordsKeepTheirFields ()
    {
        string strLong = new string ('x', 300);

        using (Rapi.ProcessInfo clsProc = new Rapi.ProcessInfo ())
        {
            clsProc.Flags = 8;
            clsProc.ExeBaseAddress = 0x10000;
            clsProc.AccessKey = 3;
            clsProc.ExeFile = strLong;
            // Worked example: 300 characters are cut to 255, which fits a 256-character field
            // together with its terminator.
            Assert.Equal (new string ('x', 255), clsProc.ExeFile);
            Assert.Equal (8u, clsProc.Flags);
            Assert.Equal (0x10000u, clsProc.ExeBaseAddress);
            Assert.Equal (3u, clsProc.AccessKey);
            clsProc.Dispose ();
        }
        using (Rapi.SpawnInfo clsSpawn = new Rapi.SpawnInfo ())
        {
            clsSpawn.ErrorCode = 5;
            // A short path comes back whole.
            clsSpawn.ExePath = @"\Windows\calc.exe";
            Assert.Equal (@"\Windows\calc.exe", clsSpawn.ExePath);
            Assert.Equal (5u, clsSpawn.ErrorCode);
            clsSpawn.Dispose ();
        }
        using (Rapi.WinInfo clsWin = new Rapi.WinInfo ())
        {
            clsWin.ProcessHandle = 9;
            clsWin.WindowLabel = strLong;
            Assert.Equal (255, clsWin.WindowLabel.Length);
            Assert.Equal (9u, clsWin.ProcessHandle);
            clsWin.Dispose ();
        }
    }

    [Fact]
    public void FileInfConvertsBothWays ()
    {
        // Toward the native enum, eUNKNOWN_TYPE becomes eNORMAL. From it, 0x40, which no member
        // has, becomes eUNKNOWN_TYPE.
        Assert.Equal (DILib.FileInf.Type.eHIDDEN, FileInf.Cnvrt (FileInf.Type.eHIDDEN));
        Assert.Equal (DILib.FileInf.Type.eNORMAL, FileInf.Cnvrt (FileInf.Type.eUNKNOWN_TYPE));
        Assert.Equal (FileInf.Type.eDIRECTORY, FileInf.Cnvrt (DILib.FileInf.Type.eDIRECTORY));
        Assert.Equal (FileInf.Type.eUNKNOWN_TYPE, FileInf.Cnvrt ((DILib.FileInf.Type) 0x40));

        Assert.Equal (DILib.FileInf.AccessMode.eREAD_WRITE, FileInf.Cnvrt (FileInf.AccessMode.eREAD_WRITE));
        // An unknown access mode becomes eREAD, and native 0, which no member has, becomes
        // unknown.
        Assert.Equal (DILib.FileInf.AccessMode.eREAD, FileInf.Cnvrt (FileInf.AccessMode.eUNKNOWN_ACCESS_MODE));
        Assert.Equal (FileInf.AccessMode.eWRITE, FileInf.Cnvrt (DILib.FileInf.AccessMode.eWRITE));
        Assert.Equal (FileInf.AccessMode.eUNKNOWN_ACCESS_MODE, FileInf.Cnvrt ((DILib.FileInf.AccessMode) 0));

        Assert.Equal (DILib.FileInf.OpenMode.eOPEN_ALWAYS, FileInf.Cnvrt (FileInf.OpenMode.eOPEN_ALWAYS));
        // An unknown open mode becomes eCREATE_NEW, and native 9, outside 1 to 5, becomes unknown.
        Assert.Equal (DILib.FileInf.OpenMode.eCREATE_NEW, FileInf.Cnvrt (FileInf.OpenMode.eUNKNOWN_OPEN_MODE));
        Assert.Equal (FileInf.OpenMode.eTRUNCATE_EXISTING, FileInf.Cnvrt (DILib.FileInf.OpenMode.eTRUNCATE_EXISTING));
        Assert.Equal (FileInf.OpenMode.eUNKNOWN_OPEN_MODE, FileInf.Cnvrt ((DILib.FileInf.OpenMode) 9));
    }

    [Fact]
    public unsafe void TimeZoneFromNativeStruct ()
    {
        // New fixed buffers start zeroed, so StandardName ends after CET and DaylightName reads as
        // empty.
        _TIME_ZONE_INFORMATION stcTzi = new _TIME_ZONE_INFORMATION ();

        stcTzi.Bias = -60;
        stcTzi.StandardName[0] = 'C';
        stcTzi.StandardName[1] = 'E';
        stcTzi.StandardName[2] = 'T';
        stcTzi.DaylightDate.wMonth = 3;
        stcTzi.DaylightDate.wHour = 2;
        stcTzi.DaylightBias = -60;

        // With a null name, ToString gives the standard name. A name that is given wins, as the
        // last check shows.
        ActiveSyncManager.TimeZoneInf clsZone = new ActiveSyncManager.TimeZoneInf (null, &stcTzi);
        Assert.Equal ("CET", clsZone.ToString ());
        Assert.Equal ("CET", clsZone.strStandardName);
        Assert.Equal (string.Empty, clsZone.strDaylightName);
        Assert.Equal (-60, clsZone.nBias);
        Assert.Equal (3, clsZone.stcDaylightDate.nMonth);
        Assert.Equal (2, clsZone.stcDaylightDate.nHour);
        Assert.Equal (-60, clsZone.nDaylightBias);
        Assert.Equal ("Europe", new ActiveSyncManager.TimeZoneInf ("Europe", &stcTzi).ToString ());
    }

    [Fact]
    public void FormatRequestLabels ()
    {
        Assert.Equal ("RequestInternalDiskFormat", ActiveSyncManager.GetFormatReqVolumeLabel (ActiveSyncManager.FlashPartType.eFLASH_PART_INTERNAL_DISK));
        Assert.Equal ("RequestRegistryFormat", ActiveSyncManager.GetFormatReqVolumeLabel (ActiveSyncManager.FlashPartType.eFLASH_PART_REGISTRY));
        // A partition without a format request gets an empty label.
        Assert.Equal (string.Empty, ActiveSyncManager.GetFormatReqVolumeLabel (ActiveSyncManager.FlashPartType.eFLASH_PART_EBOOT));
    }

    [Fact]
    public void ImageThereAndBack ()
    {
        Bitmap clsBmp = new Bitmap (5, 6);

        clsBmp.SetPixel (1, 2, Color.Blue);
        // The pixel surviving shows the bytes hold the full image, not just its size.
        Bitmap clsBack = (Bitmap) ImageOps.FromByteArray (ImageOps.ToByteArray (clsBmp));
        Assert.Equal (clsBmp.Size, clsBack.Size);
        Assert.Equal (Color.Blue.ToArgb (), clsBack.GetPixel (1, 2).ToArgb ());
        // A null image gives null bytes instead of an exception.
        Assert.Null (ImageOps.ToByteArray (null));
    }
}
