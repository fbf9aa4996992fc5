using System.Runtime.InteropServices;

namespace RallaTia.Collectors.Native;

/// <summary>
/// The D3DKMT surface that reads the adapter's own sensors — temperature, fan, power.
/// The adapter LUID is carried along as a join key.
/// </summary>
public static class D3dkmt
{
    /// <summary>One adapter's telemetry — what <c>KMTQAITYPE_ADAPTERPERFDATA</c> returns.</summary>
    /// <param name="TemperatureC">GPU temperature in °C, or <c>null</c> when the driver reports nothing.</param>
    /// <param name="FanRpm">Fan tachometer in RPM, or <c>null</c> on a card with no fan exposed.</param>
    /// <param name="PowerPercent">Power draw as a percentage of the board's limit.</param>
    public sealed record GpuTelemetry(string Name, long Luid, double? TemperatureC, int? FanRpm, double? PowerPercent);

    private const int KMTQAITYPE_ADAPTERREGISTRYINFO = 8;
    private const int KMTQAITYPE_ADAPTERPERFDATA     = 62;

    /// <summary>Every adapter the kernel reports. WARP is dropped — it has no driver-side telemetry.</summary>
    public static List<GpuTelemetry> Read()
    {
        var list = new List<GpuTelemetry>();
        var e    = new D3DKMT_ENUMADAPTERS2();
        // With pAdapters still zero this call only fills NumAdapters. Zero adapters returns the
        // empty list.
        if (D3DKMTEnumAdapters2(ref e) != 0 || e.NumAdapters == 0) return list;

        var size = Marshal.SizeOf<D3DKMT_ADAPTERINFO>();
        var buf  = Marshal.AllocHGlobal(size * (int)e.NumAdapters);
        // An exception ends the walk but keeps the adapters already added. The buffer is freed in
        // every case.
        try
        {
            e.pAdapters = buf;
            // The second call writes up to NumAdapters entries into the buffer sized from the
            // first count.
            if (D3DKMTEnumAdapters2(ref e) != 0) return list;

            for (var i = 0; i < e.NumAdapters; i++)
            {
                var a = Marshal.PtrToStructure<D3DKMT_ADAPTERINFO>(buf + i * size);
                // The finally closes each handle, also when the adapter is skipped by continue.
                try
                {
                    var name = QueryName(a.hAdapter);
                    // Adapters whose name can't be read are skipped along with the Basic Render
                    // one.
                    if (name is null || name.Contains("Basic Render", StringComparison.OrdinalIgnoreCase)) continue;

                    var perf = QueryPerf(a.hAdapter);
                    // The low half is zero-extended from uint before the OR, so high 1 and low 42
                    // give 4294967338.
                    var luid = (long)a.LuidHigh << 32 | a.LuidLow;
                    // Temperature arrives in tenths of a degree, so 455 becomes 45.5 °C. A value
                    // of 0, or 1500 (150 °C) and above, counts as no reading. Power is in tenths
                    // too, so 625 becomes 62.5. Zero fan or power gives null.
                    list.Add(new(name, luid,
                        perf is { Temperature: > 0 and < 1500 } t ? t.Temperature / 10.0 : null,
                        perf is { FanRPM: > 0 }                   f ? (int)f.FanRPM      : null,
                        perf is { Power: > 0 }                    w ? w.Power / 10.0     : null));
                }
                finally
                {
                    var close = new D3DKMT_CLOSEADAPTER { hAdapter = a.hAdapter };
                    D3DKMTCloseAdapter(ref close);
                }
            }
        }
        catch { /* whatever was gathered so far is returned */ }
        finally { Marshal.FreeHGlobal(buf); }
        return list;
    }

    private static string? QueryName(uint hAdapter)
    {
        // This leaves room for four 260-character UTF-16 strings. Only the first, read up to its
        // terminator, becomes the name.
        const int size = 2080;
        var buf = Marshal.AllocHGlobal(size);
        try
        {
            var q = new D3DKMT_QUERYADAPTERINFO
            {
                hAdapter              = hAdapter,
                Type                  = KMTQAITYPE_ADAPTERREGISTRYINFO,
                pPrivateDriverData    = buf,
                PrivateDriverDataSize = size,
            };
            return D3DKMTQueryAdapterInfo(ref q) == 0 ? Marshal.PtrToStringUni(buf)?.Trim() : null;
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    private static D3DKMT_ADAPTER_PERFDATA? QueryPerf(uint hAdapter)
    {
        var size = Marshal.SizeOf<D3DKMT_ADAPTER_PERFDATA>();
        var buf  = Marshal.AllocHGlobal(size);
        try
        {
            // The buffer is zeroed first so fields the driver leaves untouched read back as 0,
            // which the filters in Read treat as no reading.
            Marshal.StructureToPtr(new D3DKMT_ADAPTER_PERFDATA(), buf, false);
            var q = new D3DKMT_QUERYADAPTERINFO
            {
                hAdapter              = hAdapter,
                Type                  = KMTQAITYPE_ADAPTERPERFDATA,
                pPrivateDriverData    = buf,
                PrivateDriverDataSize = (uint)size,
            };
            return D3DKMTQueryAdapterInfo(ref q) != 0 ? null : Marshal.PtrToStructure<D3DKMT_ADAPTER_PERFDATA>(buf);
        }
        finally { Marshal.FreeHGlobal(buf); }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ENUMADAPTERS2
    {
        public uint NumAdapters;
        public nint pAdapters;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ADAPTERINFO
    {
        public uint hAdapter;
        public uint LuidLow;
        public int LuidHigh;
        public uint NumOfSources;
        public int bPrecisePresentRegionsPreferred;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_CLOSEADAPTER
    {
        public uint hAdapter;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_QUERYADAPTERINFO
    {
        public uint hAdapter;
        public int Type;
        public nint pPrivateDriverData;
        public uint PrivateDriverDataSize;
    }

    // Matches the driver's D3DKMT_ADAPTER_PERFDATA; kept whole because the buffer is read back
    // through this layout, so every field must be accounted for.
    [StructLayout(LayoutKind.Sequential)]
    private struct D3DKMT_ADAPTER_PERFDATA
    {
        public uint  PhysicalAdapterIndex;
        public ulong MemoryFrequency;
        public ulong MaxMemoryFrequency;
        public ulong MaxMemoryFrequencyOC;
        public ulong MemoryBandwidth;
        public ulong PCIEBandwidth;
        public uint  FanRPM;
        public uint  Power;
        public uint  Temperature;
        public byte  PowerStateOverride;
    }

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTEnumAdapters2(ref D3DKMT_ENUMADAPTERS2 args);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTQueryAdapterInfo(ref D3DKMT_QUERYADAPTERINFO args);

    [DllImport("gdi32.dll")]
    private static extern int D3DKMTCloseAdapter(ref D3DKMT_CLOSEADAPTER args);
}
