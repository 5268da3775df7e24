// Stand-in for the native DILib library's types (C++, linked into the real assembly), which can't be
// had here: the structs behind the managed wrappers' pointers, and the native enums that the wrappers
// convert. The enum values follow Win32, as the native library's do.
using System;
using System.Runtime.InteropServices;

namespace DILib
{
    /// <summary>
    /// The native manager. The device stand-in keeps no state of its own in it.
    /// </summary>
    public struct ActiveSyncManager
    {
        public enum UnitBrandingType
        {
            BRANDING_NORMAL,
            BRANDING_SALES_DEMO,
            BRANDING_LIMITED_DURATION,
            BRANDING_SERVICE
        }

        public enum PollMode
        {
            DILIB_POLL_MODE_ON_API_CALL = 1,
            DILIB_POLL_MODE_MANUAL
        }

        public enum BatteryStatus
        {
            DILIB_BATT_HIGH = 1,
            DILIB_BATT_LOW,
            DILIB_BATT_CRITICAL,
            DILIB_BATT_CHARGING,
            DILIB_BATT_NOT_PRESENT
        }

        public enum ACPowerStatus
        {
            DILIB_AC_PWR_OFFLINE = 1,
            DILIB_AC_PWR_ONLINE,
            DILIB_AC_PWR_BACKUP
        }
    }

    public enum FlashStartBlockMode
    {
        DILIB_FLASH_START_BLOCK_NONE,
        DILIB_FLASH_START_BLOCK_MANUAL,
        DILIB_FLASH_START_BLOCK_FROM_RUNNING_OS,
        DILIB_FLASH_START_BLOCK_DIRAPI
    }

    public enum FlashPartitionType
    {
        DILIB_FLASH_PART_NONE,
        DILIB_FLASH_PART_INTERNAL_DISK,
        DILIB_FLASH_PART_REGISTRY,
        DILIB_FLASH_PART_OS_IMAGE,
        DILIB_FLASH_PART_EBOOT,
        DILIB_FLASH_PART_MOBM
    }

    public struct FileInf
    {
        /// <summary>
        /// Win32's FILE_ATTRIBUTE_ values.
        /// </summary>
        public enum Type
        {
            eREAD_ONLY = 0x1,
            eHIDDEN = 0x2,
            eSYSTEM = 0x4,
            eDIRECTORY = 0x10,
            eARCHIVE = 0x20,
            eNORMAL = 0x80,
            eTEMPORARY = 0x100,
            eCOMPRESSED = 0x800,
            eOFFLINE = 0x1000,
            eENCRYPTED = 0x4000
        }

        /// <summary>
        /// Win32's GENERIC_READ and GENERIC_WRITE.
        /// </summary>
        public enum AccessMode : uint
        {
            eREAD = 0x80000000,
            eWRITE = 0x40000000,
            eREAD_WRITE = 0xC0000000
        }

        /// <summary>
        /// Win32's creation dispositions.
        /// </summary>
        public enum OpenMode
        {
            eCREATE_NEW = 1,
            eCREATE_ALWAYS,
            eOPEN_EXISTING,
            eOPEN_ALWAYS,
            eTRUNCATE_EXISTING
        }
    }

    public struct ActiveSyncSpawn
    {
    }

    public struct FileFind
    {
    }

    public struct File
    {
    }

    /// <summary>
    /// The one native Rapi: the state of the connection to the device folder.
    /// </summary>
    public struct Rapi
    {
        public int  m_bConnected;
        public int  m_bNoConnection;
        public int  m_nLastDeviceError;
        public int  m_nLastRapiError;
    }
}
