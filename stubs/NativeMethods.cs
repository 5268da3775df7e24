// Stand-in for the native entry points that the managed wrappers call (the C runtime, DILib's Rapi and
// ActiveSyncManager, RAPI and the device), which can't be had here. A folder on this machine stands for
// the connected device: the environment variable DILIB_DEVICE names it. Its screen is screen.bmp in
// that folder, its flash memory the file flash.bin.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

public static unsafe class NativeMethods
{
    #region Constants

    /// <summary>
    /// Win32's ERROR_FILE_NOT_FOUND and ERROR_DEVICE_NOT_CONNECTED.
    /// </summary>
    private const int nERROR_FILE_NOT_FOUND = 2;
    private const int nERROR_DEVICE_NOT_CONNECTED = 1167;

    #endregion Constants
    #region C Runtime

    /// <summary>
    /// Gives zeroed native memory.
    /// </summary>
    public static void* @new (uint nSize)
    {
        byte* pbyMem = (byte*) Marshal.AllocHGlobal ((int) nSize);

        for (uint i = 0; i < nSize; i++)
        {
            pbyMem[i] = 0;
        }
        return pbyMem;
    }

    public static void delete (void* pMem)
    {
        Marshal.FreeHGlobal ((IntPtr) pMem);
    }

    /// <summary>
    /// Copies at most nCount chars of pszSrc; a null pszSrc leaves pszDst empty. Like the C
    /// runtime's invalid-parameter handler, it empties pszDst and throws when the copy and its
    /// terminator don't fit in nDstSize chars.
    /// </summary>
    public static void wcsncpy_s (char* pszDst, uint nDstSize, char* pszSrc, uint nCount)
    {
        uint i = 0;

        while (pszSrc != null && i < nCount && pszSrc[i] != '\0')
        {
            if (i + 1 >= nDstSize)
            {
                pszDst[0] = '\0';
                throw new ArgumentException ("wcsncpy_s: the buffer is too small");
            }
            pszDst[i] = pszSrc[i];
            i++;
        }
        pszDst[i] = '\0';
    }

    #endregion C Runtime
    #region Rapi

    public static DILib.Rapi* RapiInstance ()
    {
        lock (m_clsLock)
        {
            if (m_pstcRapi == null)
            {
                m_pstcRapi = (DILib.Rapi*) @new ((uint) sizeof (DILib.Rapi));
            }
        }
        return m_pstcRapi;
    }

    /// <summary>
    /// Connects when the device folder exists; otherwise sets a RAPI error.
    /// </summary>
    public static bool RapiOpenConnection (DILib.Rapi* pRapi)
    {
        string strDevice = Environment.GetEnvironmentVariable ("DILIB_DEVICE");

        pRapi->m_bConnected = (!string.IsNullOrEmpty (strDevice) && Directory.Exists (strDevice)) ? 1 : 0;
        pRapi->m_nLastRapiError = (pRapi->m_bConnected != 0) ? 0 : nERROR_DEVICE_NOT_CONNECTED;
        return pRapi->m_bConnected != 0;
    }

    public static void RapiCloseConnection (DILib.Rapi* pRapi)
    {
        pRapi->m_bConnected = 0;
    }

    /// <summary>
    /// Waits up to nMilliSec for the device folder; RapiSignalNoConnection ends the wait at once.
    /// </summary>
    public static bool RapiWaitForConnection (DILib.Rapi* pRapi, int nMilliSec)
    {
        DateTime    dtEnd = DateTime.UtcNow.AddMilliseconds (nMilliSec);

        pRapi->m_bNoConnection = 0;
        while (!RapiOpenConnection (pRapi) && pRapi->m_bNoConnection == 0 && DateTime.UtcNow < dtEnd)
        {
            Thread.Sleep (10);
        }
        return RapiIsConnected (pRapi);
    }

    public static bool RapiIsConnected (DILib.Rapi* pRapi)
    {
        return pRapi->m_bConnected != 0;
    }

    public static void RapiSignalNoConnection (DILib.Rapi* pRapi)
    {
        pRapi->m_bConnected = 0;
        pRapi->m_bNoConnection = 1;
    }

    public static int RapiGetLastDeviceError (DILib.Rapi* pRapi)
    {
        return pRapi->m_nLastDeviceError;
    }

    public static int RapiGetLastRAPIError (DILib.Rapi* pRapi)
    {
        return pRapi->m_nLastRapiError;
    }

    public static bool RapiGetScreenDimensions (DILib.Rapi* pRapi, int* rnWidth, int* rnHeight)
    {
        string strScreen = DeviceFile ("screen.bmp", true);

        if (strScreen != null)
        {
            using (Image clsScreen = Image.FromFile (strScreen))
            {
                *rnWidth = clsScreen.Width;
                *rnHeight = clsScreen.Height;
            }
        }
        return strScreen != null;
    }

    #endregion Rapi
    #region ActiveSyncManager

    /// <summary>
    /// Hands over the device's screen as BMP in a buffer from @new, which the caller deletes.
    /// </summary>
    public static bool ActiveSyncManagerCaptureScreen (DILib.ActiveSyncManager* pManager, byte** ppbyImage, uint* pnSize)
    {
        string strScreen = DeviceFile ("screen.bmp", true);

        if (strScreen != null)
        {
            byte[] abyImage = System.IO.File.ReadAllBytes (strScreen);

            *ppbyImage = (byte*) @new ((uint) abyImage.Length);
            *pnSize = (uint) abyImage.Length;
            Marshal.Copy (abyImage, 0, (IntPtr) (*ppbyImage), abyImage.Length);
        }
        return strScreen != null;
    }

    /// <summary>
    /// Writes a block into the device's flash at nOffset; offset 0 starts the flash anew.
    /// </summary>
    public static bool ActiveSyncManagerWriteFlash (DILib.ActiveSyncManager* pManager, uint nOffset, byte* pbyData, uint nSize)
    {
        string strFlash = DeviceFile ("flash.bin", false);

        if (strFlash != null)
        {
            using (UnmanagedMemoryStream clsData = new UnmanagedMemoryStream (pbyData, nSize))
            using (FileStream clsFlash = new FileStream (strFlash, (nOffset == 0) ? FileMode.Create : FileMode.OpenOrCreate))
            {
                clsFlash.Seek (nOffset, SeekOrigin.Begin);
                clsData.CopyTo (clsFlash);
            }
        }
        return strFlash != null;
    }

    #endregion ActiveSyncManager
    #region Device

    /// <summary>
    /// The path of a file in the device folder, or null with a device error when there is no
    /// connection, or when bMustExist and the file is missing.
    /// </summary>
    private static string DeviceFile (string strName, bool bMustExist)
    {
        DILib.Rapi* pRapi = RapiInstance ();
        string      strPath = null;

        pRapi->m_nLastDeviceError = nERROR_DEVICE_NOT_CONNECTED;
        if (RapiIsConnected (pRapi))
        {
            strPath = Path.Combine (Environment.GetEnvironmentVariable ("DILIB_DEVICE"), strName);
            pRapi->m_nLastDeviceError = (!bMustExist || System.IO.File.Exists (strPath)) ? 0 : nERROR_FILE_NOT_FOUND;
        }
        return (pRapi->m_nLastDeviceError == 0) ? strPath : null;
    }

    #endregion Device
    #region Variables

    private static readonly object  m_clsLock = new object ();
    private static DILib.Rapi*      m_pstcRapi;

    #endregion Variables
}
