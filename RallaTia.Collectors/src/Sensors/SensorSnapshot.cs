using RallaTia.Core.Model;

namespace RallaTia.Collectors.Sensors;

/// <summary>
/// Jedan snimak senzora: temperature, opterećenje, frekvencije, snaga i ventilator,
/// uz sirova očitanja iz kojih su vrijednosti uzete.
/// </summary>
public sealed record SensorSnapshot(
    double? CpuTempC,
    double? GpuTempC,
    double? CpuLoad,
    double? CpuPerfPercent,
    double? CpuLimitPercent,
    double? CpuMhz,
    List<double> CoreMhz,
    double? CpuPowerW,
    double? GpuPowerW,
    double? FanRpm,
    List<SensorReading> Readings);
