using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace DILibClr
{
    /// <summary>
    /// The members that reach the native manager: its life, the screen capture and the flashing
    /// thread.
    /// </summary>
    public partial class ActiveSyncManager
    {
        /// <summary>
        /// Bytes sent to the device in one block while flashing.
        /// </summary>
        private const int   nFLASH_BLOCK_SIZE = 0x10000;

        #region Public Functions
        /// <summary>
        /// Creates the native manager, which Dispose frees.
        /// </summary>
        unsafe public ActiveSyncManager ()
        {
            m_pstcManager = (DILib.ActiveSyncManager*) NativeMethods.@new ((uint) sizeof (DILib.ActiveSyncManager));
        }

        /// <summary>
        /// Copies the device's screen as BMP into abyImage; false, with abyImage null, when the native
        /// capture fails.
        /// </summary>
        [return: MarshalAs (UnmanagedType.U1)]
        unsafe public bool CaptureScreen (out Byte[] abyImage)
        {
            byte*   pbyImage = null;
            uint    nSize = 0;

            abyImage = null;

            if (NativeMethods.ActiveSyncManagerCaptureScreen (m_pstcManager, &pbyImage, &nSize))
            {
                abyImage = new Byte[nSize];
                Marshal.Copy ((IntPtr) pbyImage, abyImage, 0, (int) nSize);
                NativeMethods.delete (pbyImage);
            }

            return abyImage != null;
        }
        #endregion Public Functions

        #region Private Functionalty
        /// <summary>
        /// ProgramImage's thread: sends m_strFlashFnm in blocks, reports the progress after each and
        /// stops at the first block after AbortProgramImage.
        /// </summary>
        unsafe private void DoProgramImage ()
        {
            FlashState  eState = FlashState.eFLASH_OK;
            Byte[]      abyImage = null;
            int         nSent = 0;
            int         nLen;

            try
            {
                abyImage = System.IO.File.ReadAllBytes (m_strFlashFnm);
            }
            catch (Exception ex)
            {
                Debug.WriteLine (ex);
                eState = FlashState.eFLASH_ERR;
            }

            while (eState == FlashState.eFLASH_OK && nSent < abyImage.Length)
            {
                nLen = Math.Min (nFLASH_BLOCK_SIZE, abyImage.Length - nSent);

                fixed (byte* pbyBlock = &abyImage[nSent])
                {
                    if (!NativeMethods.ActiveSyncManagerWriteFlash (m_pstcManager, (uint) nSent, pbyBlock, (uint) nLen))
                    {
                        eState = FlashState.eFLASH_ERR;
                        break;
                    }
                }

                nSent += nLen;
                SetFlashProgress ((int) ((long) nSent * 100 / abyImage.Length));

                if (m_bFlashAbort)
                {
                    eState = FlashState.eFLASH_ABORTED;
                }
            }

            ChangeFlashState (eState);
        }

        /// <summary>
        /// Stops a running flash, waiting for its thread, and frees the native manager.
        /// </summary>
        unsafe private void Cleanup ()
        {
            if (m_clsFlashThread != null)
            {
                m_bFlashAbort = true;
                m_clsFlashThread.Join ();
            }

            NativeMethods.delete (m_pstcManager);
            m_pstcManager = null;
        }
        #endregion Private Functionalty
    }
}
