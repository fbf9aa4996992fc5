/*
 * Describes each active monitor by reading packed structures of the Windows display configuration
 * API as raw byte buffers. Read asks for the buffer sizes, queries the active paths and, for each
 * path, sends three device info requests built by Request: one for the source and two for the
 * target. The target answer gives the connection, the manufacturer ID, the friendly name and the
 * device path, and that path leads to the EDID bytes in the registry, from which Edid takes the
 * year and the diagonal. A failed request or exception leaves the matching fields null or the list
 * shorter; nothing is thrown.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;
using RallaTia.Core.Platform;

namespace RallaTia.Collectors.Native;

/// <summary>
/// Active monitors through the display configuration API: EDID name and maker, connection, HDR,
/// and the year and size from the EDID block Windows keeps in the registry.
/// </summary>
public static class DisplayConfig
{
    /// <summary>
    /// Every field is nullable and stays null when its request or registry lookup fails.
    /// </summary>
    public sealed class Monitor
    {
        public string? GdiDevice { get; set; }
        public string? FriendlyName { get; set; }
        public string? Manufacturer { get; set; }
        public int? Year { get; set; }
        public double? SizeInches { get; set; }
        public string? Connection { get; set; }
        public bool? HdrSupported { get; set; }
        public bool? HdrEnabled { get; set; }
    }

    /// <summary>
    /// Flag passed to both calls so that only active paths are sized and returned.
    /// </summary>
    private const uint OnlyActivePaths = 2;
    /// <summary>
    /// Byte stride of one path entry and one mode entry, used to size the buffers and to step
    /// through paths.
    /// </summary>
    private const int PathSize = 72, ModeSize = 64;

    /// <summary>One entry per active path; empty when the API is missing or fails.</summary>
    public static List<Monitor> Read()
    {
        // Returned as it stands on any failure: empty when the calls fail, partial if an exception
        // stops the loop.
        var list = new List<Monitor>();
        try
        {
            if (GetDisplayConfigBufferSizes(OnlyActivePaths, out uint np, out uint nm) != 0) return list;
            var paths = new byte[np * PathSize];
            var modes = new byte[nm * ModeSize];
            // The query rewrites np and nm with the counts it filled, so the loop below walks only
            // those paths.
            if (QueryDisplayConfig(OnlyActivePaths, ref np, paths, ref nm, modes, IntPtr.Zero) != 0) return list;
            for (int i = 0; i < np; i++)
            {
                // Offset of path i; the adapter LUID and ID of the source and of the target are
                // read from inside that entry.
                int p = i * PathSize;
                long srcAdapter = BitConverter.ToInt64(paths, p);
                uint srcId = BitConverter.ToUInt32(paths, p + 8);
                long tgtAdapter = BitConverter.ToInt64(paths, p + 20);
                uint tgtId = BitConverter.ToUInt32(paths, p + 28);

                // Each request returns its filled buffer, or null when the call fails.
                var src = Request(1, 84, srcAdapter, srcId);
                var tgt = Request(2, 420, tgtAdapter, tgtId);
                var color = Request(9, 32, tgtAdapter, tgtId);
                // The GDI device name, in the same form as the key returned by Displays.Enumerate.
                var m = new Monitor { GdiDevice = src is null ? null : Text(src, 20, 32) };
                if (tgt is not null)
                {
                    // The output technology code is turned into a label by Connection; unknown
                    // codes give null.
                    m.Connection = Connection(BitConverter.ToUInt32(tgt, 24));
                    m.Manufacturer = PnpId(BitConverter.ToUInt16(tgt, 28));
                    // An empty friendly name is stored as null.
                    m.FriendlyName = Text(tgt, 36, 64) is { Length: > 0 } n ? n : null;
                    // The device path is handed to Edid, which fills Year and SizeInches when it
                    // finds the registry block.
                    Edid(Text(tgt, 164, 128), m);
                }
                if (color is not null)
                {
                    // Bit 0 of this field is read as HDR supported and bit 1 as HDR enabled.
                    uint v = BitConverter.ToUInt32(color, 20);
                    m.HdrSupported = (v & 1) != 0;
                    m.HdrEnabled = (v & 2) != 0;
                }
                list.Add(m);
            }
        }
        catch { }
        return list;
    }

    private static byte[]? Request(uint type, int size, long adapter, uint id)
    {
        // The header holds the request type, the total packet size, the adapter LUID and the ID;
        // the answer is written into the rest of the same buffer.
        var b = new byte[size];
        BitConverter.TryWriteBytes(b.AsSpan(0), type);
        BitConverter.TryWriteBytes(b.AsSpan(4), size);
        BitConverter.TryWriteBytes(b.AsSpan(8), adapter);
        BitConverter.TryWriteBytes(b.AsSpan(16), id);
        return DisplayConfigGetDeviceInfo(b) == 0 ? b : null;
    }

    /// <summary>
    /// Reads a fixed UTF-16 field of the given character count and cuts it at the first NUL.
    /// </summary>
    private static string Text(byte[] b, int offset, int chars) =>
        Encoding.Unicode.GetString(b, offset, chars * 2).Split('\0')[0];

    /// <summary>Three letters packed in five bits each, big-endian (e.g. "GSM", "DEL").</summary>
    private static string? PnpId(ushort raw)
    {
        // Swaps the two bytes before unpacking: "DEL" packs to 0x10AC, which arrives as raw 0xAC10
        // and is swapped back to 0x10AC, giving letters 4, 5 and 12.
        int v = (raw >> 8) | ((raw & 0xFF) << 8);
        // A zero ID means no manufacturer was reported.
        if (v == 0) return null;
        return new string([(char)('A' - 1 + ((v >> 10) & 31)), (char)('A' - 1 + ((v >> 5) & 31)), (char)('A' - 1 + (v & 31))]);
    }

    private static string? Connection(uint tech) => tech switch
    {
        0 => "VGA", 4 => "DVI", 5 => "HDMI", 10 => "DisplayPort", 11 => "Internal (DisplayPort)",
        14 => "Miracast", 15 => "Indirect", 0x80000000 => "Internal", _ => null,
    };

    /// <summary>\\?\DISPLAY#MODEL#INSTANCE#{guid} → Enum\DISPLAY\MODEL\INSTANCE\Device Parameters\EDID.</summary>
    private static void Edid(string devicePath, Monitor m)
    {
        // A path with fewer than three '#'-separated parts has no model and instance to look up.
        var parts = devicePath.Split('#');
        if (parts.Length < 3) return;
        // At least 23 bytes are needed because bytes 17, 21 and 22 are read.
        if (Reg.Value(RegistryHive.LocalMachine, $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{parts[1]}\{parts[2]}\Device Parameters", "EDID") is not byte[] e || e.Length < 23)
            return;
        // The year byte is an offset from 1990: 33 gives 2023; zero leaves Year unset.
        if (e[17] > 0) m.Year = 1990 + e[17];
        // Bytes 21 and 22 are width and height in centimetres: 53 by 30 gives sqrt(3709) = 60.9
        // cm, which is 24.0 inches.
        if (e[21] > 0 && e[22] > 0) m.SizeInches = Math.Round(Math.Sqrt(e[21] * e[21] + e[22] * e[22]) / 2.54, 1);
    }

    /// <summary>
    /// These imports take packed byte arrays instead of declared structs, so every field is read by
    /// offset.
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetDisplayConfigBufferSizes(uint flags, out uint paths, out uint modes);
    [DllImport("user32.dll")] private static extern int QueryDisplayConfig(uint flags, ref uint numPaths, [Out] byte[] paths, ref uint numModes, [Out] byte[] modes, IntPtr topology);
    [DllImport("user32.dll")] private static extern int DisplayConfigGetDeviceInfo([In, Out] byte[] packet);
}
