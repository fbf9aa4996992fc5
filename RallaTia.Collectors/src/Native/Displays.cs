/*
 * Lists the screens attached to the desktop through GDI enumeration. For each display adapter
 * attached to the desktop, Enumerate takes the name of its first monitor, reads the current mode,
 * then walks every mode the adapter reports to find the highest refresh rate and the largest
 * resolution. Each result is paired with the adapter's GDI name so callers can match it with other
 * sources.
 */
using System.Runtime.InteropServices;
using RallaTia.Core.Model;

namespace RallaTia.Collectors.Native;

/// <summary>Attached screens through GDI: current mode, best mode and the adapter behind each.</summary>
public static class Displays
{
    /// <summary>One entry per screen attached to the desktop, keyed by its GDI name (\\.\DISPLAY1); empty on failure.</summary>
    public static IEnumerable<(string Gdi, DisplayInfo Info)> Enumerate()
    {
        // Any exception stops the scan and returns the entries gathered so far.
        var list = new List<(string, DisplayInfo)>();
        try
        {
            var adapter = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            // The cb field is reset before each call so the struct always declares its own size
            // when reused.
            for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter.cb = Marshal.SizeOf<DISPLAY_DEVICE>())
            {
                // Adapters not attached to the desktop are skipped.
                if ((adapter.StateFlags & AttachedToDesktop) == 0) continue;
                var monitor = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                // Only the first monitor on the adapter is asked for; without one Name stays null.
                string? monitorName = EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, 0) ? monitor.DeviceString : null;
                var cur = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
                // An adapter whose current mode cannot be read is left out of the list.
                if (!EnumDisplaySettings(adapter.DeviceName, CurrentSettings, ref cur)) continue;
                var info = new DisplayInfo
                {
                    Name = monitorName, Adapter = adapter.DeviceString,
                    Width = cur.dmPelsWidth, Height = cur.dmPelsHeight, CurrentRefreshHz = cur.dmDisplayFrequency,
                    Primary = (adapter.StateFlags & PrimaryDevice) != 0,
                };
                var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
                // Indices start at 0 and rise until the call fails, so every reported mode is
                // visited.
                for (int m = 0; EnumDisplaySettings(adapter.DeviceName, m, ref mode); m++)
                {
                    // The highest refresh rate is taken over all modes, whatever their resolution.
                    info.MaxRefreshHz = Math.Max(info.MaxRefreshHz, mode.dmDisplayFrequency);
                    // Pixel counts are compared as long: 2560×1440 = 3,686,400 replaces 1920×1080
                    // = 2,073,600.
                    if ((long)mode.dmPelsWidth * mode.dmPelsHeight > (long)info.MaxWidth * info.MaxHeight)
                        (info.MaxWidth, info.MaxHeight) = (mode.dmPelsWidth, mode.dmPelsHeight);
                }
                // Keyed by the adapter's device name, the \\.\DISPLAY form.
                list.Add((adapter.DeviceName, info));
            }
        }
        catch { }
        return list;
    }

    /// <summary>
    /// Bit flags tested on StateFlags, and the mode index that asks EnumDisplaySettings for the
    /// current mode.
    /// </summary>
    private const int AttachedToDesktop = 0x1, PrimaryDevice = 0x4, CurrentSettings = -1;

    /// <summary>
    /// Sequential Unicode layout with fixed-size strings so the marshalled size matches what the
    /// API fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    /// <summary>
    /// Fields in the API's order; dmSize is set to the marshalled size before each call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    /// <summary>
    /// A null device enumerates adapters; an adapter name enumerates the monitors on it.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE dd, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string device, int mode, ref DEVMODE dm);
}
