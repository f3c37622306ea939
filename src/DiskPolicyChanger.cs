/*
 * Opens a physical disk by its path with read-write access and shared read and write, then sends
 * DeviceIoControl requests to read and change its hot-plug information and its cache settings.
 * GetStorageRemovalPolicy and SetStorageRemovalPolicy both go through ReadHotplugInfo, and the
 * setter writes back the structure it just read with only Size and DeviceHotplug changed.
 * SetDiskCachePolicy does the same read-modify-write for the write-cache flag, using an unmanaged
 * buffer instead of object marshalling. Each public method disposes its handle through using, and
 * failures come back as false or "Unknown" rather than as exceptions.
 */
using Microsoft.Win32.SafeHandles;
using System;
using System.IO;
using System.Runtime.InteropServices;

// Define the DiskPolicyChanger class
public class DiskPolicyChanger
{
    // Define the file share modes
    private const uint FILE_SHARE_READ = 0x00000001;
    private const uint FILE_SHARE_WRITE = 0x00000002;

    // Define the file creation mode
    private const uint OPEN_EXISTING = 3;


    // Import the CreateFile function from kernel32.dll
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern SafeFileHandle CreateFile(
        string fileName,
        [MarshalAs(UnmanagedType.U4)] FileAccess desiredAccess,
        uint shareMode,
        IntPtr securityAttributes,
        uint creationDisposition,
        uint flagsAndAttributes,
        IntPtr templateFile);


    // Import the DeviceIoControl function from kernel32.dll
    [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        IOControlCode IoControlCode,
        [In, MarshalAs(UnmanagedType.AsAny)]
        object InBuffer,
        uint nInBufferSize,
        [Out, MarshalAs(UnmanagedType.AsAny)]
        object OutBuffer,
        uint nOutBufferSize,
        ref uint pBytesReturned,
        [In] IntPtr Overlapped
        );

    /// <summary>
    /// Pointer overload used only by SetDiskCachePolicy, where the cache structure travels through
    /// a buffer from AllocHGlobal rather than through object marshalling.
    /// </summary>
    [DllImport("Kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool DeviceIoControl(
      SafeFileHandle hDevice,
      IOControlCode IoControlCode,
      IntPtr lpInBuffer,
      uint InBufferSize,
      IntPtr lpOutBuffer,
      uint nOutBufferSize,
      ref uint lpBytesReturned,
      IntPtr lpOverlapped
      );

    // Define the DISK_CACHE_INFORMATION_UNION struct
    [StructLayout(LayoutKind.Explicit)]
    public struct DISK_CACHE_INFORMATION_UNION
    {
        /// <summary>
        /// Both members sit at offset zero and overlay the same bytes; the PrefetchScalar byte of
        /// DISK_CACHE_INFORMATION says which view applies.
        /// </summary>
        [FieldOffset(0)]
        public SCALAR_PREFETCH ScalarPrefetch;
        [FieldOffset(0)]
        public BLOCK_PREFETCH BlockPrefetch;
    }

    // Define the SCALAR_PREFETCH struct
    public struct SCALAR_PREFETCH
    {
        public Int16 Minimum;
        public Int16 Maximum;
        public Int16 MaximumBlocks;
    }

    // Define the BLOCK_PREFETCH struct
    public struct BLOCK_PREFETCH
    {
        public Int16 Minimum;
        public Int16 Maximum;
    }

    // Define the DISK_CACHE_RETENTION_PRIORITY enum
    public enum DISK_CACHE_RETENTION_PRIORITY : uint
    {
        EqualPriority = 0,
        KeepPrefetchedData = 1,
        KeepReadData = 2,
    }

    // Define the DISK_CACHE_INFORMATION struct
    public struct DISK_CACHE_INFORMATION
    {
        public byte ParametersSavable;
        public byte ReadCacheEnabled;
        public byte WriteCacheEnabled;

        public DISK_CACHE_RETENTION_PRIORITY ReadRetentionPriority;
        public DISK_CACHE_RETENTION_PRIORITY WriteRetentionPriority;

        public UInt16 DisablePrefetchTransferLength;
        public byte PrefetchScalar;
        public DISK_CACHE_INFORMATION_UNION DiskCacheInformationUnion { get; set; }
    }

    // Define the IOFileDevice enum
    [Flags]
    public enum IOFileDevice : uint
    {
        Disk = 0x00000007,
    }

    // Define the IOControlCode enum
    [Flags]
    public enum IOControlCode : uint
    {
        DiskGetCacheInformation = 0x000740D4,
        DiskSetCacheInformation = 0x0007C0D8,

        StorageGetHotPlugInformation = 0x002D0C14,
        StorageSetHotPlugInformation = 0x002DCC18,
    }

    // Define the IOMethod enum
    [Flags]
    public enum IOMethod : uint
    {
        Buffered = 0,
    }

    // Define the STORAGE_HOTPLUG_INFO struct
    public struct STORAGE_HOTPLUG_INFO
    {
        public UInt32 Size;
        public byte MediaRemovable;
        public byte MediaHotplug;
        public byte DeviceHotplug;
        public byte WriteCacheEnableOverride;
    }

    // Opens the disk (\\.\PHYSICALDRIVEn) for the hot-plug and cache requests; the handle is invalid when it can't
    private static SafeFileHandle OpenDisk(string devicePhysicalPath)
    {
        return CreateFile(devicePhysicalPath, FileAccess.ReadWrite, FILE_SHARE_READ | FILE_SHARE_WRITE, IntPtr.Zero, OPEN_EXISTING, 0, IntPtr.Zero);
    }

    // Reads the disk's STORAGE_HOTPLUG_INFO; false when the handle is invalid or the read fails
    private static bool ReadHotplugInfo(SafeFileHandle handle, out STORAGE_HOTPLUG_INFO hotplugInfo)
    {
        uint bytesReturned = 0;
        object box = new STORAGE_HOTPLUG_INFO();
        // The && short-circuits, so when the handle is invalid DeviceIoControl is never called.
        // The structure is boxed so that the AsAny out marshalling can write the driver's bytes
        // back into that same boxed object.
        bool read = !handle.IsInvalid && DeviceIoControl(handle, IOControlCode.StorageGetHotPlugInformation, null, 0, box, MarshalHelper.SizeOf<STORAGE_HOTPLUG_INFO>(), ref bytesReturned, IntPtr.Zero);
        // Unboxing copies the structure out. When the handle was invalid, the caller gets an
        // all-default structure alongside a false result.
        hotplugInfo = (STORAGE_HOTPLUG_INFO)box;
        return read;
    }

    // Reads the disk's hot-plug setting: "Quick Removal" when DeviceHotplug is set, "Better Performance" when it is clear
    public static string GetStorageRemovalPolicy(string deviceId, out byte installedPolicy)
    {
        // Set to zero first so the out value is defined even when the disk can't be opened or
        // read.
        installedPolicy = 0;
        using (SafeFileHandle handle = OpenDisk(deviceId))
        {
            STORAGE_HOTPLUG_INFO hotplugInfo;
            if (!ReadHotplugInfo(handle, out hotplugInfo))
            {
                return "Unknown";
            }
            installedPolicy = hotplugInfo.DeviceHotplug;
        }
        // Any nonzero byte counts as quick removal. For example, DeviceHotplug 1 gives "Quick
        // Removal" and 0 gives "Better Performance".
        return installedPolicy != 0 ? "Quick Removal" : "Better Performance";
    }

    // Sets the disk's DeviceHotplug to quickRemoval; returns whether the write succeeded
    public static bool SetStorageRemovalPolicy(string devicePhysicalPath, byte installedPolicy, bool quickRemoval)
    {
        using (SafeFileHandle handle = OpenDisk(devicePhysicalPath))
        {
            STORAGE_HOTPLUG_INFO hotplugInfo;
            // Reading first means MediaRemovable, MediaHotplug and WriteCacheEnableOverride are
            // sent back exactly as the disk reported them.
            if (!ReadHotplugInfo(handle, out hotplugInfo))
            {
                return false;
            }

            uint size = MarshalHelper.SizeOf<STORAGE_HOTPLUG_INFO>();
            uint bytesReturned = 0;
            // Size is the marshalled size of the structure: one UInt32 plus four bytes, which is 8
            // in sequential layout.
            hotplugInfo.Size = size;
            hotplugInfo.DeviceHotplug = (byte)(quickRemoval ? 1 : 0);
            // hotplugInfo is boxed as the input object; no output buffer is passed, so its size is
            // zero.
            return DeviceIoControl(handle, IOControlCode.StorageSetHotPlugInformation, hotplugInfo, size, null, 0, ref bytesReturned, IntPtr.Zero);
        }
    }

    // Turns the disk's write cache on or off; returns whether the write succeeded
    public static bool SetDiskCachePolicy(string devicePhysicalPath, bool writeCacheEnabled)
    {
        using (SafeFileHandle handle = OpenDisk(devicePhysicalPath))
        {
            // Returns without sending any control code when the disk could not be opened.
            if (handle.IsInvalid)
            {
                return false;
            }

            uint size = MarshalHelper.SizeOf<DISK_CACHE_INFORMATION>();
            uint bytesReturned = 0;
            // Sized to the marshalled structure so the same buffer serves as the output of the get
            // request and the input of the set request. The finally block frees it on every path,
            // including the early return.
            IntPtr buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (!DeviceIoControl(handle, IOControlCode.DiskGetCacheInformation, IntPtr.Zero, 0, buffer, size, ref bytesReturned, IntPtr.Zero))
                {
                    return false;
                }

                // Copies the driver's bytes into a managed structure. Only WriteCacheEnabled is
                // changed, so the retention priorities and prefetch values go back as they were
                // read.
                DISK_CACHE_INFORMATION cacheInfo = buffer.ToStructure<DISK_CACHE_INFORMATION>();
                cacheInfo.WriteCacheEnabled = (byte)(writeCacheEnabled ? 1 : 0);
                // Writes the modified structure back into the same buffer before the set request
                // sends it to the disk.
                cacheInfo.StructureTo(buffer);
                return DeviceIoControl(handle, IOControlCode.DiskSetCacheInformation, buffer, size, IntPtr.Zero, 0, ref bytesReturned, IntPtr.Zero);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
    }

}
