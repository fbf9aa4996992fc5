/*
 * String ids for scan modules, grouped into three arrays that ScanProfile joins to build its
 * presets. Collection ids are bare words, while test ids start with "test." and stress ids with
 * "stress".
 */
namespace RallaTia.Core.Modules;

public static class ModuleIds
{
    public const string Hardware = "hardware";
    public const string Os = "os";
    public const string Storage = "storage";
    public const string Network = "network";
    public const string Software = "software";
    public const string Drivers = "drivers";
    public const string Security = "security";
    public const string Stability = "stability";
    public const string Thermal = "thermal";
    public const string Gaming = "gaming";
    public const string Updates = "updates";
    public const string Peripherals = "peripherals";
    public const string Files = "files";
    public const string NetTest = "test.network";
    public const string SpeedTest = "test.speed";
    public const string WinSat = "test.winsat";
    public const string Sfc = "test.sfc";
    public const string Dism = "test.dism";
    public const string Chkdsk = "test.chkdsk";
    public const string DiskSpeed = "test.diskspeed";
    public const string Stress = "stress";
    public const string Games = "stress.games";

    /// <summary>
    /// The thirteen collection modules; none of the test or stress ids appear here.
    /// </summary>
    public static readonly string[] Collect =
    {
        Hardware, Os, Storage, Network, Software, Drivers, Security,
        Stability, Thermal, Gaming, Updates, Peripherals, Files
    };

    /// <summary>
    /// Here DiskSpeed comes before WinSat, unlike in the constants above, so any order taken from
    /// this array differs from declaration order.
    /// </summary>
    public static readonly string[] Tests = { NetTest, SpeedTest, DiskSpeed, WinSat, Sfc, Dism, Chkdsk };

    public static readonly string[] StressAll = { Stress, Games };
}
