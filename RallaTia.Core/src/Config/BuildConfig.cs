namespace RallaTia.Core.Config;

/// <summary>
/// Build-time settings. When a server value is empty, the matching feature is
/// disabled.
/// </summary>
public static class BuildConfig
{
    /// <summary>Base URL of the verification server (no trailing slash).</summary>
    public const string ServerBaseUrl = "https://diag-server.example";

    /// <summary>Release ECDSA P-256 public key (SPKI, base64). Empty = online check disabled.</summary>
    public const string ReleasePublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAE3LE2Ntbu3ETnN646/t2SnIurwL18ZZZz3/UG4JDN2VCAyaTsErbsLFpldthzEpNea8ZTYIJDv6g+vAZdphdx/g==";

    /// <summary>Server signing key (SPKI, base64). The only keys a client trusts for server data.</summary>
    public const string ServerPublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAExXtYzFWE65dvIVbiaXpZ9QW0r+hsisTI4UaTwRWTpd4K9e0YLoatCBkb/r2iXIuhlKdPW4KR/igb6tmTw1NbsQ==";

    /// <summary>Per-test duration for stress tests (seconds).</summary>
    public const int StressSecondsPerTest = 300;

    /// <summary>Absolute safety thresholds for stress tests (°C).</summary>
    public const double CpuEmergencyTempC = 95.0;
    /// <summary>
    /// Kept below the CPU limit, 90 °C against 95 °C. Each limit applies to its own component.
    /// </summary>
    public const double GpuEmergencyTempC = 90.0;

    /// <summary>Stress tests require ≥50 % battery on laptops.</summary>
    public const int StressMinBatteryPercent = 50;

    /// <summary>Local benchmark host entry and preferred port.</summary>
    public const string LocalHostName = "benchmark.localhost";
    public const int LocalPreferredPort = 80;

    /// <summary>Internet speed-test endpoint.</summary>
    public const string SpeedTestBase = "https://speed.cloudflare.com";

    /// <summary>True when server-backed features are configured.</summary>
    public static bool OnlineEnabled => !string.IsNullOrWhiteSpace(ServerBaseUrl) &&
        !string.IsNullOrWhiteSpace(ServerPublicKey);

    /// <summary>True when the release channel can be trusted for self-update.</summary>
    public static bool UpdatesEnabled => OnlineEnabled && !string.IsNullOrWhiteSpace(ReleasePublicKey);

    /// <summary>Server certificate SPKI pins (SHA-256, base64).</summary>
    public static readonly string[] PinnedSpkiSha256 = Array.Empty<string>();

    /// <summary>Max accepted age of a signed response (anti-replay).</summary>
    public static readonly TimeSpan MaxResponseAge = TimeSpan.FromMinutes(5);
}
