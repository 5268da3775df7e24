// Stand-in for the Windows SDK structs and DILib's native records that the managed wrappers read
// (can't be had here). The records are reached by byte offset only, so they just give the size.
using System.Runtime.InteropServices;

public struct _SYSTEMTIME
{
    public ushort   wYear;
    public ushort   wMonth;
    public ushort   wDayOfWeek;
    public ushort   wDay;
    public ushort   wHour;
    public ushort   wMinute;
    public ushort   wSecond;
    public ushort   wMilliseconds;
}

public unsafe struct _TIME_ZONE_INFORMATION
{
    public int              Bias;
    public fixed char       StandardName[32];
    public _SYSTEMTIME      StandardDate;
    public int              StandardBias;
    public fixed char       DaylightName[32];
    public _SYSTEMTIME      DaylightDate;
    public int              DaylightBias;
}

[StructLayout (LayoutKind.Sequential, Size = 552)]
public struct DIProcessInfo
{
}

[StructLayout (LayoutKind.Sequential, Size = 652)]
public struct DISpawnInfo
{
}

[StructLayout (LayoutKind.Sequential, Size = 520)]
public struct DIWinInfo
{
}

namespace msclr.interop
{
    using System;

    /// <summary>
    /// Stand-in for the C++ support library's marshal_context: owns native copies of strings, wide
    /// and narrow, and frees them on Dispose. A null string gives a null pointer.
    /// </summary>
    public class marshal_context : IDisposable
    {
        public unsafe char* marshal_as_wchar (string strTxt)
        {
            return (char*) Keep (Marshal.StringToHGlobalUni (strTxt));
        }

        public unsafe sbyte* marshal_as_char (string strTxt)
        {
            return (sbyte*) Keep (Marshal.StringToHGlobalAnsi (strTxt));
        }

        private IntPtr Keep (IntPtr pTxt)
        {
            m_lstCopies.Add (pTxt);
            return pTxt;
        }

        public void Dispose ()
        {
            foreach (IntPtr pTxt in m_lstCopies)
            {
                Marshal.FreeHGlobal (pTxt);
            }
            m_lstCopies.Clear ();
        }

        private System.Collections.Generic.List<IntPtr> m_lstCopies = new System.Collections.Generic.List<IntPtr> ();
    }
}
