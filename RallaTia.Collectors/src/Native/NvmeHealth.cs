/*
 * Reads an NVMe drive's SMART/Health log by sending one storage property query through
 * DeviceIoControl, then decodes the 512 returned bytes into nullable figures. Read opens the
 * physical drive and builds the request in a single buffer that also receives the reply. It then
 * finds where the log sits inside that reply and passes that slice to Parse. Parse needs only a
 * 512-byte array, so it can decode a log without a device. Any failure in Read yields null instead
 * of an exception.
 */
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace RallaTia.Collectors.Native;

/// <summary>The NVMe SMART / Health log page (02h), read with IOCTL_STORAGE_QUERY_PROPERTY.</summary>
public static class NvmeHealth
{
    public sealed class Health
    {
        public int? CriticalWarning { get; set; }
        public int? TemperatureC { get; set; }
        public int? AvailableSpare { get; set; }
        public int? AvailableSpareThreshold { get; set; }
        public int? PercentageUsed { get; set; }
        public double? DataWrittenTb { get; set; }
        public long? PowerCycles { get; set; }
        public long? PowerOnHours { get; set; }
        public long? UnsafeShutdowns { get; set; }
        public long? MediaErrors { get; set; }
    }

    private const uint IoctlStorageQueryProperty = 0x002D1400;
    /// <summary>
    /// The buffer is 8 bytes of query header, then the 40-byte protocol-specific block, then the
    /// 512-byte log, for 560 bytes in all.
    /// </summary>
    private const int Header = 8, Specific = 40, LogSize = 512;

    /// <summary>The log of \\.\PhysicalDrive{disk}, or null when it cannot be read; never throws.</summary>
    public static Health? Read(int disk)
    {
        try
        {
            // Access 0 asks for no read or write rights, share 3 allows read and write sharing,
            // and disposition 3 opens an existing device only.
            using var h = CreateFile($@"\\.\PhysicalDrive{disk}", 0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
            if (h.IsInvalid) return null;
            var buf = new byte[Header + Specific + LogSize];
            // STORAGE_PROPERTY_QUERY: StorageDeviceProtocolSpecificProperty, PropertyStandardQuery,
            // then STORAGE_PROTOCOL_SPECIFIC_DATA asking NVMe for log page 2.
            uint[] q = [50, 0, 3 /* NVMe */, 2 /* log page */, 2 /* SMART/Health */, 0, Specific, LogSize];
            // Each uint is written little-endian at i*4, so the request fills the first 32 bytes
            // and the rest stays zero; q[6] lands at byte 24 and q[7] at byte 28.
            for (int i = 0; i < q.Length; i++) BitConverter.TryWriteBytes(buf.AsSpan(i * 4), q[i]);
            // The same array is passed as input and output, so the driver's reply overwrites the
            // request in place.
            if (!DeviceIoControl(h, IoctlStorageQueryProperty, buf, buf.Length, buf, buf.Length, out _, IntPtr.Zero)) return null;
            // Byte Header+16 (24) holds the data offset, counted from the start of the
            // protocol-specific block, so Header is added; if the driver keeps 40, the log starts
            // at 48 and ends exactly at byte 560.
            int offset = Header + (int)BitConverter.ToUInt32(buf, Header + 16);
            // Rejects an offset that would run past the buffer instead of relying on the range
            // slice to throw.
            if (offset + LogSize > buf.Length) return null;
            return Parse(buf[offset..(offset + LogSize)]);
        }
        catch { return null; }
    }

    /// <summary>Fields of the 512-byte log; counters are 128-bit little-endian, read on their low 64 bits.</summary>
    internal static Health Parse(byte[] log)
    {
        // Reads the low 8 bytes of a counter and clamps anything above long.MaxValue so the cast
        // cannot turn it negative.
        long U64(int at) => (long)Math.Min(BitConverter.ToUInt64(log, at), long.MaxValue);
        // Bytes 1–2 hold the temperature in kelvin, and 0 means not reported; 310 K gives 37 °C.
        int kelvin = BitConverter.ToUInt16(log, 1);
        // Worked example: 2,000,000 data units × 512,000 bytes = 1.024e12 bytes, rounded to 1.02
        // TB.
        return new Health
        {
            CriticalWarning = log[0],
            TemperatureC = kelvin > 0 ? kelvin - 273 : null,
            AvailableSpare = log[3],
            AvailableSpareThreshold = log[4],
            PercentageUsed = log[5],
            // One data unit is 1000 blocks of 512 bytes.
            DataWrittenTb = Math.Round(U64(48) * 512_000d / 1e12, 2),
            PowerCycles = U64(112),
            PowerOnHours = U64(128),
            UnsafeShutdowns = U64(144),
            MediaErrors = U64(160),
        };
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string name, uint access, uint share, IntPtr security, uint disposition, uint flags, IntPtr template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[] inBuf, int inSize, byte[] outBuf, int outSize, out int returned, IntPtr overlapped);
}
