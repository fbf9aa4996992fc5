/*
 * Builds three nested presets from the ModuleIds groups: quick holds Collect's 13 ids, full adds
 * Tests for 20, and stress adds StressAll for 22.
 */
namespace RallaTia.Core.Modules;

public sealed record ScanProfile(string Id, string[] Modules)
{
    /// <summary>
    /// Holds the Collect array itself, not a copy, so writing into Quick.Modules also changes
    /// ModuleIds.Collect.
    /// </summary>
    public static readonly ScanProfile Quick = new("quick", ModuleIds.Collect);

    public static readonly ScanProfile Full = new("full",
        ModuleIds.Collect.Concat(ModuleIds.Tests).ToArray());

    public static readonly ScanProfile Stress = new("stress",
        ModuleIds.Collect.Concat(ModuleIds.Tests).Concat(ModuleIds.StressAll).ToArray());

    public static readonly ScanProfile[] Presets = { Quick, Full, Stress };
}
