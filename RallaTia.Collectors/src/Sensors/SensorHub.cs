/*
 * Collects one snapshot of hardware sensor readings per call from up to three sources:
 * LibreHardwareMonitor when it opened, D3DKMT GPU telemetry, and WMI queries for ACPI thermal
 * zones and processor performance counters. LibreHardwareMonitor supplies the preferred CPU and
 * GPU temperature, power and clock values, and the other sources fill in values it left empty.
 * Read builds the snapshot and folds each reading into running min/max/sum statistics under one
 * lock. Stats turns those statistics into averages.
 */
using RallaTia.Collectors.Native;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace RallaTia.Collectors.Sensors;

// Capteurs matériels multi-source.
// Mode "avancé" : LibreHardwareMonitorLib (driver PawnIO requis) → capteurs CPU, GPU, carte mère,
// stockage et mémoire (T°/fréquence/charge/ventilateur/puissance/tension).
// Mode "natif" : zones thermiques ACPI (MSAcpi_ThermalZoneTemperature) + compteurs de performance processeur.
public sealed class SensorHub : IDisposable
{
    /// <summary>
    /// Null in native mode or when opening LibreHardwareMonitor threw; every later use checks for
    /// null.
    /// </summary>
    readonly Computer? _lhm;
    /// <summary>
    /// Guards both snapshot building and the statistics dictionary, so Read and Stats never
    /// overlap.
    /// </summary>
    readonly object _lock = new();
    /// <summary>
    /// Keyed by hardware, name and type. The sum sits next to the stat so Stats can derive the
    /// average.
    /// </summary>
    readonly Dictionary<string, (SensorStat S, double Sum)> _stats = new();

    public bool Advanced { get; }
    public bool CpuTempApprox { get; private set; }
    public string Source => Advanced ? "LibreHardwareMonitor" : "natif";
    public string? Note { get; }

    /// <summary>
    /// With useAdvanced false, nothing is opened: Advanced stays false and Note stays null. If Open
    /// throws, Advanced is never set and the exception message goes into Note. A missing PawnIO
    /// service only sets a note and still leaves advanced mode on.
    /// </summary>
    public SensorHub(bool useAdvanced)
    {
        if (!useAdvanced) { return; }
        try
        {
            _lhm = new Computer
            {
                IsCpuEnabled = true, IsGpuEnabled = true, IsMotherboardEnabled = true,
                IsStorageEnabled = true, IsMemoryEnabled = true
            };
            _lhm.Open();
            Advanced = true;
            if (!PawnIoInstalled()) { Note = "pawnio-missing"; }
        }
        catch (Exception ex) { _lhm = null; Note = "lhm-failed: " + ex.Message; }
    }

    /// <summary>
    /// Looks in the 64-bit registry view, so the service key is found whatever the process bitness.
    /// </summary>
    public static bool PawnIoInstalled() => Reg.KeyExists(RegistryHive.LocalMachine,
        @"SYSTEM\CurrentControlSet\Services\PawnIO", RegistryView.Registry64);

    /// <summary>
    /// The snapshot is built and accumulated inside the same lock, so each sample counts exactly
    /// once in the statistics.
    /// </summary>
    public SensorSnapshot Read()
    {
        lock (_lock)
        {
            var snap = ReadUnlocked();
            foreach (var r in snap.Readings) { Accumulate(r); }
            return snap;
        }
    }

    SensorSnapshot ReadUnlocked()
    {
        var readings = new List<SensorReading>();
        double? cpuTemp = null, gpuTemp = null, cpuPower = null, gpuPower = null, fanMax = null;
        var cpuClocks = new List<double>();

        // A failure partway through the loop keeps the readings and values gathered before it.
        if (_lhm is not null)
        {
            try
            {
                foreach (var hw in _lhm.Hardware)
                {
                    // Each hardware item and its sub-hardware must be updated before reading, or
                    // the values stay from the previous call.
                    hw.Update(); foreach (var sub in hw.SubHardware) { sub.Update(); }
                    // Sub-hardware sensors are listed under the parent's name. Null values and
                    // types outside the six handled ones are skipped.
                    foreach (var s in hw.Sensors.Concat(hw.SubHardware.SelectMany(x => x.Sensors)))
                    {
                        if (s.Value is null) { continue; }
                        if (s.SensorType is not (SensorType.Temperature or SensorType.Clock or SensorType.Load
                            or SensorType.Fan or SensorType.Power or SensorType.Voltage)) { continue; }
                        readings.Add(new SensorReading { Hardware = hw.Name, Name = s.Name, Type = s.SensorType.ToString(),
                            Value = Math.Round(s.Value.Value, 3), Unit = Unit(s.SensorType) });
                        // Fan holds the highest positive RPM across all hardware.
                        if (s.SensorType == SensorType.Fan && s.Value > 0) { fanMax = Math.Max(fanMax ?? 0, s.Value.Value); }
                    }

                    // Only the CPU's own sensors are looked at here, not its sub-hardware.
                    // OrderByDescending on a bool puts matching names first and keeps the original
                    // order among them.
                    if (hw.HardwareType == HardwareType.Cpu)
                    {
                        // Package/Tctl/Max en priorité, sinon première T° valide.
                        var pkg = hw.Sensors.Where(s => s.SensorType == SensorType.Temperature && s.Value > 0)
                            .OrderByDescending(s => s.Name.Contains("Package") || s.Name.Contains("Tctl") || s.Name.Contains("Max"))
                            .FirstOrDefault()?.Value;
                        if (pkg is not null) { cpuTemp = pkg; }
                        cpuPower = hw.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power &&
                            s.Name.Contains("Package") && s.Value > 0)?.Value;
                        cpuClocks.AddRange(hw.Sensors.Where(s => s.SensorType == SensorType.Clock && s.Name.StartsWith("Core #") && s.Value > 0).Select(s => Math.Round(s.Value!.Value)));
                    }
                    if (hw.HardwareType is HardwareType.GpuAmd or HardwareType.GpuNvidia or HardwareType.GpuIntel)
                    {
                        // A temperature whose name contains "Core" is preferred, else any positive
                        // one. The hottest GPU wins across adapters.
                        var gpuCore = hw.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && s.Name.Contains("Core") && s.Value > 0)?.Value
                                      ?? hw.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Temperature && s.Value > 0)?.Value;
                        if (gpuCore is not null) { gpuTemp = Math.Max(gpuTemp ?? 0, gpuCore.Value); }
                        var gp = hw.Sensors.FirstOrDefault(s => s.SensorType == SensorType.Power && s.Value > 0 &&
                            (s.Name.Contains("Package") || s.Name.Contains("Total") || s.Name.Contains("Board")))?.Value;
                        if (gp is not null) { gpuPower = Math.Max(gpuPower ?? 0, gp.Value); }
                    }
                }
            }
            catch { /* échec capteur hardware partiel */ }
        }

        // GPU : télémétrie D3DKMT (T° + RPM ventilateur)
        foreach (var gpu in D3dkmt.Read())
        {
            // Used only when no GPU temperature came from above. Once one adapter sets it, later
            // adapters are ignored.
            if (gpuTemp is null && gpu.TemperatureC is { } g) { gpuTemp = Math.Max(gpuTemp ?? 0, g); readings.Add(new SensorReading { Hardware = gpu.Name, Name = "GPU", Type = "Temperature", Value = g, Unit = "°C" }); }
            // Without LibreHardwareMonitor, the D3DKMT fan speed is both a reading and a candidate
            // for the maximum fan value.
            if (gpu.FanRpm is { } rpm && _lhm is null) { readings.Add(new SensorReading { Hardware = gpu.Name, Name = "Ventilateur GPU", Type = "Fan", Value = rpm, Unit = "RPM" }); fanMax = Math.Max(fanMax ?? 0, rpm); }
        }

        // Set before the ACPI fallback, so true means the CPU temperature (if any) comes from
        // thermal zones rather than a CPU sensor.
        CpuTempApprox = cpuTemp is null;

        // fallback CPU : zones thermiques ACPI via WMI
        if (cpuTemp is null)
        {
            foreach (var r in Wmi.TryQuery(@"root\wmi", "SELECT InstanceName, CurrentTemperature FROM MSAcpi_ThermalZoneTemperature", 5))
            {
                if (r.Dbl("CurrentTemperature") is { } raw100)
                {
                    // The code treats the value as tenths of a kelvin: 3232 gives 323.2 − 273.15,
                    // about 50 °C.
                    var c = Math.Round(raw100 / 10.0 - 273.15, 1);
                    // Zones outside 5–125 °C are dropped. The highest remaining zone becomes the
                    // CPU temperature.
                    if (c is > 5 and < 125)  // écarte les valeurs aberrantes
                    {
                        readings.Add(new SensorReading { Hardware = "ACPI", Name = r.Str("InstanceName") ?? "Zone", Type = "Temperature", Value = c, Unit = "°C" });
                        cpuTemp = Math.Max(cpuTemp ?? 0, c);
                    }
                }
            }
        }

        // CPU fréquence moyenne + charge
        var cpuLoadPerf = ReadCpuPerf();
        // Per-core clocks from LibreHardwareMonitor take precedence over the WMI estimates. For
        // example, 3600 and 4000 MHz average to 3800.
        var cpuFreqs = cpuClocks.Count > 0 ? cpuClocks : cpuLoadPerf.CoreMhz;
        var cpuFreq = cpuFreqs.Count > 0 ? Math.Round(cpuFreqs.Average()) : cpuLoadPerf.TotalMhz;
        // With LibreHardwareMonitor, its clock readings are already in the list, so the average is
        // only added in native mode.
        if (cpuFreq is not null && _lhm is null) { readings.Add(new SensorReading { Hardware = "CPU", Name = "Fréquence moyenne", Type = "Clock", Value = cpuFreq.Value, Unit = "MHz" }); }
        if (cpuLoadPerf.Load is not null) { readings.Add(new SensorReading { Hardware = "CPU", Name = "Charge totale", Type = "Load", Value = Math.Round(cpuLoadPerf.Load.Value, 1), Unit = "%" }); }

        // Power values are rounded to one decimal here; the other values are passed through as
        // computed.
        return new SensorSnapshot(cpuTemp, gpuTemp, cpuLoadPerf.Load, cpuLoadPerf.Perf, cpuLoadPerf.Limit, cpuFreq, cpuFreqs,
            cpuPower is null ? null : Math.Round(cpuPower.Value, 1), gpuPower is null ? null : Math.Round(gpuPower.Value, 1),
            fanMax, readings);
    }

    // Win32_PerfFormattedData_Counters_ProcessorInformation : charge, % performance, % limite de performance ;
    // fréquence effective estimée = ProcessorFrequency × % performance / 100
    public static CpuPerf ReadCpuPerf()
    {
        var rows = Wmi.TryQuery(@"root\cimv2", "SELECT Name, PercentProcessorTime, PercentProcessorPerformance, PercentPerformanceLimit, ProcessorFrequency FROM Win32_PerfFormattedData_Counters_ProcessorInformation", 5);
        var total = rows.FirstOrDefault(r => r.Str("Name") == "_Total");
        // Rows whose frequency or performance is missing count as 0 and are dropped. For example,
        // 3000 MHz at 120 % gives 3600.
        var cores = rows.Where(r => r.Str("Name") is { } n && !n.Contains("_Total")).OrderBy(r => r.Str("Name"), StringComparer.Ordinal)
            .Select(r => (r.Dbl("ProcessorFrequency") ?? 0) * (r.Dbl("PercentProcessorPerformance") ?? 0) / 100.0)
            .Where(v => v > 0).Select(v => Math.Round(v)).ToList();
        // Null unless the _Total row has both a frequency and a performance value.
        double? estTotal = total?.Dbl("ProcessorFrequency") is { } freq && total.Dbl("PercentProcessorPerformance") is { } perf
            ? Math.Round(freq * perf / 100.0) : null;
        return new CpuPerf(total?.Dbl("PercentProcessorTime"), total?.Dbl("PercentProcessorPerformance"),
            total?.Dbl("PercentPerformanceLimit"), estTotal, cores);
    }

    /// <summary>
    /// All values come from the _Total row except CoreMhz, which is per core and may be empty.
    /// </summary>
    public sealed record CpuPerf(double? Load, double? Perf, double? Limit, double? TotalMhz, List<double> CoreMhz);

    void Accumulate(SensorReading r)
    {
        // Null and NaN values never enter the statistics.
        if (r.Value is not { } v || double.IsNaN(v)) { return; }
        var key = r.Hardware + "|" + r.Name + "|" + r.Type;
        // The first sample seeds Min and Max with its own value and a zero sum.
        if (!_stats.TryGetValue(key, out var e)) { e = (new SensorStat { Hardware = r.Hardware, Name = r.Name, Type = r.Type, Unit = r.Unit, Min = v, Max = v }, 0); }
        e.S.Min = Math.Min(e.S.Min, v); e.S.Max = Math.Max(e.S.Max, v); e.S.Samples++;
        // The tuple is stored again because the updated sum lives in the tuple, not in the stat.
        _stats[key] = (e.S, e.Sum + v);
    }

    public List<SensorStat> Stats()
    {
        lock (_lock)
        {
            // The average is the sum divided by the sample count, with the count floored at 1.
            // Results are sorted by type, then hardware, then name.
            return _stats.Values.Select(e => { e.S.Avg = Math.Round(e.Sum / Math.Max(1, e.S.Samples), 2); e.S.Min = Math.Round(e.S.Min, 2); e.S.Max = Math.Round(e.S.Max, 2); return e.S; })
                .OrderBy(s => s.Type).ThenBy(s => s.Hardware).ThenBy(s => s.Name).ToList();
        }
    }

    /// <summary>
    /// Types without a mapping get an empty unit, though the filter above lets only these six
    /// through.
    /// </summary>
    static string Unit(SensorType t) => t switch { SensorType.Temperature => "°C", SensorType.Clock => "MHz", SensorType.Load => "%", SensorType.Power => "W", SensorType.Fan => "RPM", SensorType.Voltage => "V", _ => "" };

    /// <summary>
    /// Does nothing in native mode. Exceptions from Close are swallowed so disposal never throws.
    /// </summary>
    public void Dispose() { try { _lhm?.Close(); } catch { } }
}
