/*
 * Wraps a native device-management object behind a managed API: it converts between managed and
 * native enums, turns native time and time-zone structures into managed objects, captures the
 * device screen as an Image, and runs image programming on a worker thread. ProgramImage resets
 * shared state, which is the flash state, the abort flag and the file name, before it starts the
 * worker thread. Progress and state changes reach callers through the FlashProgress and
 * FlashStateChanged delegates. The native pointer held in m_pstcManager is handed out through an
 * implicit conversion, and Dispose(true) runs Cleanup.
 */
using System;
using System.Runtime.InteropServices;
using DILib;
using System.Threading;
using System.Drawing;

namespace DILibClr
{
    public partial class ActiveSyncManager : IDisposable
    {
        #region Delegates

        /// <summary>
        /// Receives a percentage; ProgramImage reports 0 through SetFlashProgress before the worker
        /// starts.
        /// </summary>
        public delegate void ProgressHandler (int nPrc);
        /// <summary>
        /// Receives each new state right after m_eFlashState has been updated, so
        /// GetFlashProgramState already returns the same value inside the handler.
        /// </summary>
        public delegate void FlashStateChangedHandler (FlashState eState);

        #endregion Delegates
        #region Enums

        public enum FlashState
        {
            eFLASH_IDLE,
            eFLASH_OK,
            eFLASH_BUSY,
            eFLASH_ERR,
            eFLASH_ABORTED
        }

        public enum UnitBrandingType
        {
            eBRAND_NORMAL,
            eBRAND_SALES_DEMO,
            eBRAND_LIMITED_DURATION,
            eBRAND_SERVICE
        }

        /// <summary>
        /// Explicit values are kept; converting to native turns UNKNOWN into ON_API_CALL, while
        /// converting back turns any unlisted native value into UNKNOWN, so a round trip is not
        /// always the identity.
        /// </summary>
        public enum PollMode
        {
            ePOLL_MODE_UNKNOWN = 0,
            ePOLL_MODE_ON_API_CALL = 1,
            ePOLL_MODE_MANUAL = 2
        }

        public enum BatteryStatus
        {
            eBATT_UNKNOWN = 0,
            eBATT_HIGH,
            eBATT_LOW,
            eBATT_CRITICAL,
            eBATT_CHARGING,
            eBATT_NOT_PRESENT
        }

        public enum ACPowerStatus
        {
            eAC_PWR_UNKNOWN = 0,
            eAC_PWR_OFFLINE,
            eAC_PWR_ONLINE,
            eAC_PWR_BACKUP
        }

        public enum FlashPartType
        {
            eFLASH_PART_INTERNAL_DISK,
            eFLASH_PART_REGISTRY,
            eFLASH_PART_OS_IMAGE,
            eFLASH_PART_EBOOT,
            eFLASH_PART_MOBM
        }

        public enum FlashStartBlkMode
        {
            eFLASH_START_BLOCK_MANUAL = 0,
            eFLASH_START_BLOCK_FROM_RUNNING_OS,
            eFLASH_START_BLOCK_FROM_DIRAPI
        }
        #endregion Enums

        #region Classes

        public class PowerState
        {
            public ACPowerStatus    ePwrStt;

            public BatteryStatus    eMainBatStt;
            public int              nMainBattLifePercent;

            public BatteryStatus    eBackupBatStt;
            public int              nBackupBattLifePercent;
        }

        public class SystemTime
        {
            /// <summary>
            /// Copies every field of the native structure into ints; rstcVal is dereferenced
            /// directly, so it must point to a valid structure.
            /// </summary>
            public unsafe SystemTime (_SYSTEMTIME* rstcVal)
            {
                nYear           = rstcVal -> wYear;
                nMonth          = rstcVal -> wMonth;
                nDayOfWeek      = rstcVal -> wDayOfWeek;
                nDay            = rstcVal -> wDay;
                nHour           = rstcVal -> wHour;
                nMinute         = rstcVal -> wMinute;
                nSecond         = rstcVal -> wSecond;
                nMilliseconds   = rstcVal -> wMilliseconds;
            }

            /// <summary>
            /// Sets every field to zero, which is not a valid calendar date; callers can use it as
            /// an "unset" value.
            /// </summary>
            public SystemTime ()
            {
                nYear = 0;
                nMonth = 0;
                nDayOfWeek = 0;
                nDay = 0;
                nHour = 0;
                nMinute = 0;
                nSecond = 0;
                nMilliseconds = 0;
            }

            public int nYear, nMonth, nDayOfWeek, nDay, nHour, nMinute, nSecond, nMilliseconds;

        }

        public class TimeZoneInf
        {
            /// <summary>
            /// The name fields are read as null-terminated wide strings from the native buffers,
            /// and the two dates are copied through the pointer constructor of SystemTime.
            /// </summary>
            public unsafe TimeZoneInf (string strZoneLabel, _TIME_ZONE_INFORMATION* rstcTzi)
            {
                strLabel = strZoneLabel;
                nBias = rstcTzi -> Bias;
                strStandardName = new string (rstcTzi -> StandardName);
                stcStandardDate = new SystemTime (& (rstcTzi -> StandardDate));
                nStandardBias = rstcTzi -> StandardBias;
                strDaylightName = new string (rstcTzi -> DaylightName);
                stcDaylightDate = new SystemTime (& (rstcTzi -> DaylightDate));
                nDaylightBias = rstcTzi -> DaylightBias;
            }

            public TimeZoneInf ()
            {
                strLabel = string.Empty;
                nBias = 0;
                strStandardName = string.Empty;
                stcStandardDate = new SystemTime ();
                nStandardBias = 0;
                strDaylightName = string.Empty;
                stcDaylightDate = new SystemTime ();
                nDaylightBias = 0;
            }

            /// <summary>
            /// Prefers the label and falls back to the standard name, for example an empty label
            /// with StandardName set returns that standard name; if both are empty or null the
            /// result is the standard name value as it stands.
            /// </summary>
            public override string ToString ()
            {
                string  strTmp = null;

                if (!string.IsNullOrEmpty (strLabel))
                {
                    strTmp = strLabel;
                }
                else
                {
                    strTmp = strStandardName;
                }

                return strTmp;
            }

            public  string      strLabel;
            public  int         nBias;
            public  string      strStandardName;
            public  SystemTime  stcStandardDate;
            public  int         nStandardBias;
            public  string      strDaylightName;
            public  SystemTime  stcDaylightDate;
            public  int         nDaylightBias;

        }

        public class FileFindInfo
        {
            public FileFindInfo ()
            {
            }

            public string               m_strPath;
            public FileInf       m_stcFileInfo;
        }

        #endregion Classes

        #region Events

        /// <summary>
        /// These are public delegate fields rather than events, so assigning with = replaces every
        /// existing subscriber; both are null-checked before each call.
        /// </summary>
        public ProgressHandler FlashProgress;
        public FlashStateChangedHandler FlashStateChanged;

        #endregion Events

        /// <summary>
        /// Returns null when the byte-array overload of CaptureScreen reports failure. Otherwise it
        /// decodes the bytes twice, draws the second decoded bitmap pixel for pixel onto a new
        /// bitmap of the same size, and disposes the graphics, the source and the first copy. Only
        /// that drawn bitmap comes back, and the caller owns it and must dispose it.
        /// </summary>
        public Image    CaptureScreen ()
        {
            Image   clsImage = null;

            Bitmap  clsBmp;
            Bitmap  clsBmpOut;
            Graphics    clsG;
            Byte[]      abyImage = null;

            clsBmp      = null;
            clsBmpOut   = null;
            clsG        = null;

            if (CaptureScreen (out abyImage))
            {
                using (Image clsDecoded = ImageOps.FromByteArray (abyImage))
                {
                    clsImage = new Bitmap (clsDecoded);
                }

                clsBmp = (Bitmap) ImageOps.FromByteArray (abyImage);
                clsBmpOut = new Bitmap (clsBmp.Width, clsBmp.Height);

                clsG = Graphics.FromImage (clsBmpOut);
                Rectangle destRect = new Rectangle(0, 0, clsBmpOut.Width, clsBmpOut.Height);
                Rectangle srcRect = new Rectangle(0, 0, clsBmp.Width, clsBmp.Height);

                clsG.DrawImage (clsBmp, destRect, srcRect, GraphicsUnit.Pixel);
                clsG.Dispose ();
                clsBmp.Dispose ();

                // The drawn copy replaces the first decoded bitmap as the result; that bitmap is
                // released first.
                clsImage.Dispose ();
                clsImage = clsBmpOut;
            }

            return clsImage;
        }

        /// <summary>
        /// The bool is marshalled as one byte; true means only that a worker thread was started,
        /// not that programming succeeded.
        /// </summary>
        [return: MarshalAs (UnmanagedType.U1)]
        public bool ProgramImage (string strImageFnm)
        {
            bool bEx = false;

            // A null file name returns false and leaves the state, the progress and any running
            // thread untouched.
            if (strImageFnm != null)
            {
                if (m_clsFlashThread != null)
                {
                    // Any previous worker is aborted before the shared fields are reset, so two
                    // workers never share m_strFlashFnm or m_bFlashAbort.
                    m_clsFlashThread.Abort ();
                }

                ChangeFlashState (FlashState.eFLASH_BUSY);

                SetFlashProgress (0);

                // Cleared before the new thread starts, so an AbortProgramImage call made during
                // an earlier run does not cancel this one.
                m_bFlashAbort = false;

                // Stored before Start so DoProgramImage can read the file name through the field.
                m_strFlashFnm = strImageFnm;

                m_clsFlashThread = new Thread (new ThreadStart (DoProgramImage));
                m_clsFlashThread.Start();

                bEx = true;
            }

            return bEx;
        }

        /// <summary>
        /// Only sets the flag; it does not wait, stop the thread or change the flash state.
        /// </summary>
        public void AbortProgramImage ()
        {
            m_bFlashAbort = true;
        }

        #region Public Functions
        /// <summary>
        /// Exposes the native pointer so a wrapper can be passed wherever a native
        /// ActiveSyncManager pointer is expected.
        /// </summary>
        unsafe public static implicit operator DILib.ActiveSyncManager* (ActiveSyncManager arg)
        {
            return arg.m_pstcManager;
        }
        #endregion Public Functions

        public FlashState GetFlashProgramState ()
        {
            return m_eFlashState;
        }

        /// <summary>
        /// Only the internal disk and the registry have a label; every other partition type gives
        /// string.Empty, never null.
        /// </summary>
        public static string GetFormatReqVolumeLabel (FlashPartType eType)
        {
            string  strTmp = null;

            switch (eType)
            {
            case FlashPartType.eFLASH_PART_INTERNAL_DISK:
                strTmp = "RequestInternalDiskFormat";
                break;

            case FlashPartType.eFLASH_PART_REGISTRY:
                strTmp = "RequestRegistryFormat";
                break;

            default:
                strTmp = string.Empty;
                break;
            }

            return strTmp;
        }

        #region Private Event Delegate Management
        /// <summary>
        /// Stores the state first and then notifies, so handlers see the new value; handlers run on
        /// the calling thread.
        /// </summary>
        private void    ChangeFlashState(FlashState eFlashState)
        {
            m_eFlashState = eFlashState;

            if (FlashStateChanged != null)
            {
                FlashStateChanged (m_eFlashState);
            }
        }
        #endregion Private Event Delegate Management

        #region Private Progress Calc Functionalty
        private void SetFlashProgress(int nPercentage)
        {
            if (FlashProgress != null)
            {
                FlashProgress (nPercentage);
            }
        }
        #endregion Private Progress Calc Functionalty

        #region Private Functionalty
        /// <summary>
        /// Maps each managed mode to its native counterpart; any value outside the enum, such as a
        /// cast integer, becomes DILIB_FLASH_START_BLOCK_NONE.
        /// </summary>
        private FlashStartBlockMode		Convert (FlashStartBlkMode eVal)
        {
            FlashStartBlockMode		eMode;

            switch (eVal)
            {
            case FlashStartBlkMode.eFLASH_START_BLOCK_MANUAL:
                eMode = FlashStartBlockMode.DILIB_FLASH_START_BLOCK_MANUAL;
                break;

            case FlashStartBlkMode.eFLASH_START_BLOCK_FROM_RUNNING_OS:
                eMode = FlashStartBlockMode.DILIB_FLASH_START_BLOCK_FROM_RUNNING_OS;
                break;

            case FlashStartBlkMode.eFLASH_START_BLOCK_FROM_DIRAPI:
                eMode = FlashStartBlockMode.DILIB_FLASH_START_BLOCK_DIRAPI;
                break;

            default:
                eMode = FlashStartBlockMode.DILIB_FLASH_START_BLOCK_NONE;
                break;
            }

            return eMode;
        }

        /// <summary>
        /// A one-to-one mapping for the five defined members; anything else becomes
        /// DILIB_FLASH_PART_NONE.
        /// </summary>
        private FlashPartitionType      Convert (FlashPartType eVal)
        {
            FlashPartitionType	eVal2;

            switch (eVal)
            {
            case FlashPartType.eFLASH_PART_INTERNAL_DISK:
                eVal2 = FlashPartitionType.DILIB_FLASH_PART_INTERNAL_DISK;
                break;

            case FlashPartType.eFLASH_PART_REGISTRY:
                eVal2 = FlashPartitionType.DILIB_FLASH_PART_REGISTRY;
                break;

            case FlashPartType.eFLASH_PART_OS_IMAGE:
                eVal2 = FlashPartitionType.DILIB_FLASH_PART_OS_IMAGE;
                break;

            case FlashPartType.eFLASH_PART_EBOOT:
                eVal2 = FlashPartitionType.DILIB_FLASH_PART_EBOOT;
                break;

            case FlashPartType.eFLASH_PART_MOBM:
                eVal2 = FlashPartitionType.DILIB_FLASH_PART_MOBM;
                break;

            default:
                eVal2 = FlashPartitionType.DILIB_FLASH_PART_NONE;
                break;
            }
            return	eVal2;
        }

        /// <summary>
        /// eBRAND_NORMAL and any undefined value both fall to the default BRANDING_NORMAL.
        /// </summary>
        private DILib.ActiveSyncManager.UnitBrandingType Convert (UnitBrandingType eVal)
        {
            DILib.ActiveSyncManager.UnitBrandingType eTmp;

            switch (eVal)
            {
            case	UnitBrandingType.eBRAND_SALES_DEMO:
                eTmp = DILib.ActiveSyncManager.UnitBrandingType.BRANDING_SALES_DEMO;
                break;
            case	UnitBrandingType.eBRAND_LIMITED_DURATION:
                eTmp = DILib.ActiveSyncManager.UnitBrandingType.BRANDING_LIMITED_DURATION;
                break;
            case	UnitBrandingType.eBRAND_SERVICE:
                eTmp = DILib.ActiveSyncManager.UnitBrandingType.BRANDING_SERVICE;
                break;
            default:
                eTmp = DILib.ActiveSyncManager.UnitBrandingType.BRANDING_NORMAL;
                break;
            }
            return eTmp;
        }

        /// <summary>
        /// Only MANUAL is mapped explicitly; ePOLL_MODE_UNKNOWN and ePOLL_MODE_ON_API_CALL both
        /// become DILIB_POLL_MODE_ON_API_CALL.
        /// </summary>
        private DILib.ActiveSyncManager.PollMode		Convert (PollMode eVal)
        {
            DILib.ActiveSyncManager.PollMode	eTmp;

            switch (eVal)
            {
            case	PollMode.ePOLL_MODE_MANUAL:
                eTmp = DILib.ActiveSyncManager.PollMode.DILIB_POLL_MODE_MANUAL;
                break;

            default:
                eTmp = DILib.ActiveSyncManager.PollMode.DILIB_POLL_MODE_ON_API_CALL;
                break;
            }
            return eTmp;
        }

        private  UnitBrandingType Convert (DILib.ActiveSyncManager.UnitBrandingType eVal)
        {
            UnitBrandingType	eTmp;

            switch (eVal)
            {
            case DILib.ActiveSyncManager.UnitBrandingType.BRANDING_SALES_DEMO:
                eTmp = UnitBrandingType.eBRAND_SALES_DEMO;
                break;

            case DILib.ActiveSyncManager.UnitBrandingType.BRANDING_LIMITED_DURATION:
                eTmp = UnitBrandingType.eBRAND_LIMITED_DURATION;
                break;

            case DILib.ActiveSyncManager.UnitBrandingType.BRANDING_SERVICE:
                eTmp = UnitBrandingType.eBRAND_SERVICE;
                break;

            default:
                eTmp = UnitBrandingType.eBRAND_NORMAL;
                break;
            }

            return eTmp;
        }

        /// <summary>
        /// The reverse of the mapping above, except that unmatched native values give
        /// ePOLL_MODE_UNKNOWN instead of a real mode.
        /// </summary>
        private PollMode	Convert (DILib.ActiveSyncManager.PollMode eVal)
        {
            PollMode eTmp;

            switch (eVal)
            {
            case	DILib.ActiveSyncManager.PollMode.DILIB_POLL_MODE_ON_API_CALL:
                eTmp = PollMode.ePOLL_MODE_ON_API_CALL;
                break;

            case DILib.ActiveSyncManager.PollMode.DILIB_POLL_MODE_MANUAL:
                eTmp = PollMode.ePOLL_MODE_MANUAL;
                break;

            default:
                eTmp = PollMode.ePOLL_MODE_UNKNOWN;
                break;
            }
            return  eTmp;
        }

        /// <summary>
        /// Native values without a match, including any native unknown value, become eBATT_UNKNOWN.
        /// </summary>
        private BatteryStatus	Convert (DILib.ActiveSyncManager.BatteryStatus eVal)
        {
            BatteryStatus	eVal2;

            switch (eVal)
            {
            case DILib.ActiveSyncManager.BatteryStatus.DILIB_BATT_HIGH:
                eVal2 = BatteryStatus.eBATT_HIGH;
                break;

            case DILib.ActiveSyncManager.BatteryStatus.DILIB_BATT_LOW:
                eVal2 = BatteryStatus.eBATT_LOW;
                break;

            case DILib.ActiveSyncManager.BatteryStatus.DILIB_BATT_CRITICAL:
                eVal2 = BatteryStatus.eBATT_CRITICAL;
                break;

            case DILib.ActiveSyncManager.BatteryStatus.DILIB_BATT_CHARGING:
                eVal2 = BatteryStatus.eBATT_CHARGING;
                break;

            case DILib.ActiveSyncManager.BatteryStatus.DILIB_BATT_NOT_PRESENT:
                eVal2 = BatteryStatus.eBATT_NOT_PRESENT;
                break;

            default:
                eVal2 = BatteryStatus.eBATT_UNKNOWN;
                break;
            }
            return eVal2;
        }

        /// <summary>
        /// Unmatched native values become eAC_PWR_UNKNOWN, the managed enum's zero value.
        /// </summary>
        private ACPowerStatus	Convert (DILib.ActiveSyncManager.ACPowerStatus eVal)
        {
            ACPowerStatus	eVal2;

            switch (eVal)
            {
            case DILib.ActiveSyncManager.ACPowerStatus.DILIB_AC_PWR_OFFLINE:
                eVal2 = ACPowerStatus.eAC_PWR_OFFLINE;
                break;

            case DILib.ActiveSyncManager.ACPowerStatus.DILIB_AC_PWR_ONLINE:
                eVal2 = ACPowerStatus.eAC_PWR_ONLINE;
                break;

            case DILib.ActiveSyncManager.ACPowerStatus.DILIB_AC_PWR_BACKUP:
                eVal2 = ACPowerStatus.eAC_PWR_BACKUP;
                break;

            default:
                eVal2 = ACPowerStatus.eAC_PWR_UNKNOWN;
                break;
            }
            return eVal2;
        }
        #endregion Private Functionalty
        #region Variables

        /// <summary>
        /// The native object behind this wrapper; it is returned as it stands by the implicit
        /// conversion operator.
        /// </summary>
        unsafe private DILib.ActiveSyncManager*	m_pstcManager;

        /// <summary>
        /// The file name handed from ProgramImage to the worker thread.
        /// </summary>
        private	string				m_strFlashFnm;
        /// <summary>
        /// The current worker thread or null; it is replaced on each accepted ProgramImage call.
        /// </summary>
        private	Thread				m_clsFlashThread;
        /// <summary>
        /// Set by AbortProgramImage and cleared by ProgramImage; it is shared across threads
        /// without a lock.
        /// </summary>
        private	bool				m_bFlashAbort;
        /// <summary>
        /// Its default is eFLASH_IDLE, the first enum member, until ProgramImage or
        /// ChangeFlashState sets it.
        /// </summary>
        private	FlashState			m_eFlashState;

        #endregion Variables
        #region IDisposable Members

        /// <summary>
        /// Cleanup runs only when disposing is true.
        /// </summary>
        protected virtual void Dispose ([MarshalAs (UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.Cleanup ();
            }
        }

        public void Dispose ()
        {
            Dispose (true);

            // Take this object off the finalization queue and prevent finalization code 
            // for this object from executing a second time.
            GC.SuppressFinalize (this);
        }

        #endregion IDisposable Members
    }
}
