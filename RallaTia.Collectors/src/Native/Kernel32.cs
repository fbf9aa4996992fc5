/*
 * Wraps kernel calls that report memory, firmware type, power status and the Windows version.
 * Memory, GetFirmwareType and GetSystemPowerStatus catch any exception and report failure as null
 * or false, so callers test the result rather than handle errors; RtlGetVersion is exposed
 * directly, and exceptions from it reach the caller.
 */
using System.Runtime.InteropServices;

namespace RallaTia.Collectors.Native;

/// <summary>Memory, firmware, version and power status straight from the kernel.</summary>
public static class Kernel32
{
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        /// <summary>
        /// dwLength must hold the struct size before the call; Memory sets it.
        /// </summary>
        public uint dwLength, dwMemoryLoad;
        public ulong ullTotalPhys, ullAvailPhys, ullTotalPageFile, ullAvailPageFile, ullTotalVirtual, ullAvailVirtual, ullAvailExtendedVirtual;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OSVERSIONINFOEX
    {
        /// <summary>
        /// The caller sets dwOSVersionInfoSize to the struct size before calling RtlGetVersion.
        /// </summary>
        public int dwOSVersionInfoSize, dwMajorVersion, dwMinorVersion, dwBuildNumber, dwPlatformId;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szCSDVersion;
        public ushort wServicePackMajor, wServicePackMinor, wSuiteMask;
        public byte wProductType, wReserved;
    }

    /// <summary>
    /// Sequential layout with the byte fields first, matching the order the call fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEM_POWER_STATUS
    {
        /// <summary>0 battery, 1 mains, 255 unknown.</summary>
        public byte ACLineStatus;
        /// <summary>128 means no battery.</summary>
        public byte BatteryFlag;
        /// <summary>0–100, 255 unknown.</summary>
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    /// <summary>Physical memory and commit state, or null when the call fails.</summary>
    public static MEMORYSTATUSEX? Memory()
    {
        try
        {
            // The size is written into dwLength first; the call returns the filled struct, or null
            // when it reports failure.
            var m = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
            return GlobalMemoryStatusEx(ref m) ? m : null;
        }
        catch { return null; }
    }

    /// <summary>1 BIOS, 2 UEFI; false when the call fails.</summary>
    public static bool GetFirmwareType(out int type)
    {
        // On an exception type is set to 0 and false is returned, so type is always assigned.
        try { return GetFirmwareTypeNative(out type); }
        catch { type = 0; return false; }
    }

    public static bool GetSystemPowerStatus(ref SYSTEM_POWER_STATUS status)
    {
        // Exceptions give false and leave status as the caller passed it.
        try { return GetSystemPowerStatusNative(ref status); }
        catch { return false; }
    }

    /// <summary>The real Windows version, whatever the application manifest says.</summary>
    [DllImport("ntdll.dll")]
    public static extern int RtlGetVersion(ref OSVERSIONINFOEX info);

    /// <summary>
    /// SetLastError is declared, but the wrapper returns only the boolean result.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX m);

    [DllImport("kernel32.dll", EntryPoint = "GetFirmwareType")]
    private static extern bool GetFirmwareTypeNative(out int type);

    [DllImport("kernel32.dll", EntryPoint = "GetSystemPowerStatus")]
    private static extern bool GetSystemPowerStatusNative(ref SYSTEM_POWER_STATUS status);
}
