using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Text;

/// <summary>
/// Finds a present disk drive whose instance ID contains the given text and reads its removal
/// policy. A missing drive and a failed read both return 1, the same value as expect no removal.
/// </summary>
public class DeviceRemovalPolicy
{
    // Constants
    private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
    private const int DIGCF_PRESENT = 0x00000002;
    /// <summary>
    /// The size query with no buffer is expected to fail with this error.
    /// </summary>
    private const int ERROR_INSUFFICIENT_BUFFER = 122;

    // Device removal policy enums
    internal const uint CM_REMOVAL_POLICY_EXPECT_NO_REMOVAL = 0x00000001;
    private const uint CM_REMOVAL_POLICY_EXPECT_ORDERLY_REMOVAL = 0x00000002;
    private const uint CM_REMOVAL_POLICY_EXPECT_SURPRISE_REMOVAL = 0x00000003;

    // Structs
    private struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public uint DevInst;
        public IntPtr Reserved;
    }
    // Struct DevPropKey
    internal struct DevPropKey
    {
        /// <summary>
        /// Field order gives the 20-byte layout passed by reference to SetupDiGetDeviceProperty, so
        /// fmtid stays first.
        /// </summary>
        public Guid fmtid;
        public uint pid;

        public DevPropKey(Guid fmtid, uint pid)
        {
            this.fmtid = fmtid;
            this.pid = pid;
        }

        public DevPropKey(uint a, ushort b, ushort c, byte d, byte e, byte f, byte g, byte h, byte i, byte j, byte k, uint pid)
        {
            this.fmtid = new Guid(a, b, c, d, e, f, g, h, i, j, k);
            this.pid = pid;
        }
    }
    // Struct for DEVPROPKEY
    private struct DEVPROPKEY
    {
        public Guid fmtid; // DEVPROPGUID structure that identifies the property's format and is the property's unique identifier. This is a 16-byte value represented as a GUID.
        public uint pid; // A property ID that is unique within the set of properties identified by propertyFmtId.
    }


    // DevPropKey GUIDs and PIDs for various device properties
    internal static readonly DevPropKey DEVPKEY_Device_RemovalPolicy = new DevPropKey(0xa45c254eu, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0, 33);
    /// <summary>
    /// Default (34) and Override (35) share the removal policy's format ID, and only pid 33 is read
    /// here.
    /// </summary>
    internal static readonly DevPropKey DEVPKEY_Device_RemovalPolicyDefault = new DevPropKey(0xa45c254eu, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0, 34);
    internal static readonly DevPropKey DEVPKEY_Device_RemovalPolicyOverride = new DevPropKey(0xa45c254eu, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0, 35);

    // Import the necessary functions from SetupAPI
    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, [MarshalAs(UnmanagedType.LPTStr)] string Enumerator, IntPtr hwndParent, uint Flags);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, uint MemberIndex, ref SP_DEVINFO_DATA DeviceInfoData);

    [DllImport("setupapi.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool SetupDiGetDeviceInstanceId(IntPtr DeviceInfoSet, ref SP_DEVINFO_DATA DeviceInfoData, [Out] StringBuilder DeviceInstanceId, int DeviceInstanceIdSize, out int RequiredSize);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiGetDeviceProperty(IntPtr deviceInfoSet, [In] ref SP_DEVINFO_DATA DeviceInfoData, [In] ref DevPropKey propertyKey, out UInt32 propertyType, IntPtr propertyBuffer, UInt32 propertyBufferSize, out UInt32 requiredSize, UInt32 flags);

    // Method to get the removal policy of a device
    public static uint GetRemovalPolicy(string deviceID)
    {
        // GUID for Disk Drives
        Guid diskDrivesGuid = new Guid("{4D36E967-E325-11CE-BFC1-08002BE10318}");
        // The list must be freed with SetupDiDestroyDeviceInfoList on every path after this.
        IntPtr deviceInfoSet = SetupDiGetClassDevs(ref diskDrivesGuid, null, IntPtr.Zero, DIGCF_PRESENT);

        // This call signals failure with -1, not a zero handle.
        if (deviceInfoSet == INVALID_HANDLE_VALUE)
        {
            MessageBox.Show("Failed to get device information set for Disk Drives.");
            return CM_REMOVAL_POLICY_EXPECT_NO_REMOVAL;
        }

        SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
        // The size must be set before enumerating: 32 bytes in a 64-bit process (4 + 16 + 4 +
        // pointer 8), 28 in a 32-bit one.
        deviceInfoData.cbSize = Marshal.SizeOf(deviceInfoData);
        uint i = 0;
        // Enumerate through devices to find the one with the matching device ID
        while (SetupDiEnumDeviceInfo(deviceInfoSet, i, ref deviceInfoData))
        {
            // Advancing first means a device whose ID can't be read is still passed over, and the
            // loop ends after the last index.
            i++;

            // Get the device instance ID of the current device
            string currentDeviceID = GetDeviceInstanceID(deviceInfoSet, ref deviceInfoData);

            // Check if the current device ID matches the device ID that we are looking for
            if (currentDeviceID != null && IsMatchingDevice(deviceID, currentDeviceID))
            {
                // Get the removal policy of the device
                uint removalPolicy = GetDeviceRemovalPolicy(deviceInfoSet, ref deviceInfoData);

                // Freed as soon as a match is read, so only the first matching drive is ever
                // checked.
                SetupDiDestroyDeviceInfoList(deviceInfoSet);

                // uint.MaxValue marks failure in GetDeviceRemovalPolicy, and the defined policies
                // here are 1 to 3.
                if (removalPolicy != UInt32.MaxValue)
                {
                    return removalPolicy;
                }

                MessageBox.Show("Failed to get Removal Policy.");

                return CM_REMOVAL_POLICY_EXPECT_NO_REMOVAL;
            }
        }

        SetupDiDestroyDeviceInfoList(deviceInfoSet);
        return CM_REMOVAL_POLICY_EXPECT_NO_REMOVAL;
    }

    // Method to check if the device ID matches the target device ID
    private static bool IsMatchingDevice(string deviceID, string currentDeviceID)
    {
        // Spaces are stripped, case is ignored and a substring is enough: "usb stor" becomes
        // "USBSTOR" and matches the first drive containing it.
        return currentDeviceID.ToUpperInvariant().Contains(deviceID.Replace(" ", "").ToUpperInvariant());
    }

    // Method to get the device instance ID
    private static string GetDeviceInstanceID(IntPtr hDevInfo, ref SP_DEVINFO_DATA devInfoData)
    {
        // 256 characters, so a longer instance ID makes the call fail and returns null.
        var deviceIDBuilder = new StringBuilder(256);
        int requiredSize;

        if (SetupDiGetDeviceInstanceId(hDevInfo, ref devInfoData, deviceIDBuilder, deviceIDBuilder.Capacity, out requiredSize))
        {
            return deviceIDBuilder.ToString();
        }
        return null;
    }

    // Method to get the removal policy of the device
    private static uint GetDeviceRemovalPolicy(IntPtr hDevInfo, ref SP_DEVINFO_DATA devInfoData)
    {
        // First, we need to query the size of the device property.
        DevPropKey removalPolicyKey = DEVPKEY_Device_RemovalPolicy;
        UInt32 propertyType;
        UInt32 requiredSize;
        // This first call passes no buffer and size 0 only to learn requiredSize.
        bool result = SetupDiGetDeviceProperty(hDevInfo, ref devInfoData, ref removalPolicyKey, out propertyType, IntPtr.Zero, 0, out requiredSize, 0);
        // Read at once, before another call can overwrite the last error.
        int error = Marshal.GetLastWin32Error();

        if (!result && error != ERROR_INSUFFICIENT_BUFFER)
        {
            return uint.MaxValue; // Unable to retrieve the property size
        }

        // Allocate memory to hold the device property
        IntPtr propertyBuffer = Marshal.AllocHGlobal((int)requiredSize);

        // The finally frees the buffer on every return path.
        try
        {
            // Get the actual device property
            result = SetupDiGetDeviceProperty(hDevInfo, ref devInfoData, ref removalPolicyKey, out propertyType, propertyBuffer, requiredSize, out requiredSize, 0);

            if (result)
            {
                // The propertyBuffer will now contain the removal policy value
                // Cast it to uint (assuming it is a 32-bit value)
                return (uint)Marshal.ReadInt32(propertyBuffer);
            }
            else
            {
                return uint.MaxValue; // Unable to retrieve the property
            }
        }
        finally
        {
            // Free the allocated memory
            Marshal.FreeHGlobal(propertyBuffer);
        }
    }

    // Method to convert the removal policy value to a human-readable string
    private static string RemovalPolicyToString(uint policy)
    {
        switch (policy)
        {
            case CM_REMOVAL_POLICY_EXPECT_NO_REMOVAL:
                return "Expect No Removal";
            case CM_REMOVAL_POLICY_EXPECT_ORDERLY_REMOVAL:
                return "Expect Orderly Removal (Better Performance)";
            case CM_REMOVAL_POLICY_EXPECT_SURPRISE_REMOVAL:
                return "Expect Surprise Removal (Quick Removal)";
            default:
                return "Unknown Removal Policy";
        }
    }
}
