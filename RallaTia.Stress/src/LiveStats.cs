using System;

namespace RallaTia.Stress;

/// <summary>
/// Échantillon de supervision pour l’UI pendant l’épreuve.
/// Un champ absent est nul (capteur non disponible).
/// </summary>
public sealed record LiveStats(
    string? Target,
    TimeSpan Elapsed,
    double? Fps,
    double? FrameTimeMs,
    double? Low1,
    double? GpuBusyPct,
    string Limiter,
    double? CpuLoad,
    double? CpuTemp,
    double? CpuMhz,
    double? CpuPowerW,
    double? GpuLoad,
    double? GpuTemp,
    double? GpuMhz,
    double? GpuPowerW,
    double? VramUsedMb,
    double? RamUsedPct,
    double? LatencyMs,
    string? PresentMode);
