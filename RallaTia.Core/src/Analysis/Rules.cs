/*
 * Defines the shape of the rules pack read from JSON. RuleCatalog is the root and holds score
 * settings, named thresholds, finding definitions keyed by id, the rule lists and the hardware
 * image catalog. The types are settable property bags whose collections default to empty, so a
 * pack that omits a section still deserializes to usable empty collections. SoftwareRule.Matches,
 * BrowserExtensionRule.Matches and LatestDriver.Supports all go through SoftwareRule.Rx. Rx
 * matches case-insensitively and culture-invariantly with a one-second timeout, and treats an
 * invalid pattern as no match.
 */
using System.Text.RegularExpressions;
using RallaTia.Core.Analysis.Rules;
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis;

/// <summary>The rules pack: score settings, thresholds, one definition per finding id, and the lists.</summary>
public sealed class RuleCatalog
{
    public string? Version { get; set; }
    public ScoreSettings Score { get; set; } = new();
    /// <summary>
    /// Keyed by names that analyzers pass to T, such as "stressCpuTempWarnC"; a missing key makes T
    /// return the caller's fallback.
    /// </summary>
    public Dictionary<string, double> Thresholds { get; set; } = new();
    /// <summary>
    /// Keyed by the finding ids analyzers emit, for example "integrity.sfc" or "stress.cpu.temp".
    /// </summary>
    public Dictionary<string, RuleDef> Findings { get; set; } = new();
    public RuleLists Lists { get; set; } = new();
    public HardwareImages HardwareImages { get; set; } = new();

    /// <summary>A threshold of the pack, or the analyzer's fallback when the pack has none.</summary>
    public double T(string key, double fallback) => Thresholds.TryGetValue(key, out var v) ? v : fallback;
}

/// <summary>
/// One finding's definition, looked up by id in Findings; the LocText fields carry the localized
/// wording.
/// </summary>
public sealed class RuleDef
{
    public string Category { get; set; } = "";
    public Severity Severity { get; set; }
    public LocText Title { get; set; } = new();
    public LocText Simple { get; set; } = new();
    public LocText Action { get; set; } = new();
    public int? Penalty { get; set; }
    public string? Fix { get; set; }
    public int ReinstallWeight { get; set; }
    public bool ForcesReinstall { get; set; }
}

/// <summary>
/// System.Text.Json keeps the initializer values for properties a pack omits, so these defaults
/// apply to any field left out.
/// </summary>
public sealed class ScoreSettings
{
    /// <summary>
    /// Empty unless the pack supplies weights per category.
    /// </summary>
    public Dictionary<string, double> CategoryWeights { get; set; } = new();
    public int InfoPenalty { get; set; }
    public int WarningPenalty { get; set; } = 8;
    public int CriticalPenalty { get; set; } = 20;
    public int CapWithCritical { get; set; } = 69;
    public int ManyCriticalCount { get; set; } = 3;
    public int CapWithManyCritical { get; set; } = 49;
    public int ReinstallThreshold { get; set; } = 10;
}

/// <summary>
/// The image catalog; each item's File carries the slug that component cards are matched against.
/// </summary>
public sealed class HardwareImages
{
    public List<HardwareImage> Items { get; set; } = new();
    public string? Sha256 { get; set; }
    public string Catalog { get; set; } = "";
}

public sealed class HardwareImage
{
    /// <summary>Stored name, "slug-8hex.webp".</summary>
    public string File { get; set; } = "";
    /// <summary>
    /// The hash of this one image file, as opposed to the catalog-level Sha256.
    /// </summary>
    public string Sha256 { get; set; } = "";
}

public sealed class RuleLists
{
    public List<SoftwareRule> Software { get; set; } = new();
    public List<BrowserExtensionRule> BrowserExtensions { get; set; } = new();
    /// <summary>Keyed "nvidia", "amd", "intel".</summary>
    public Dictionary<string, LatestDriver> LatestDrivers { get; set; } = new();
    public List<SupportLinkRule> SupportLinks { get; set; } = new();
    /// <summary>Keyed "build:consumer|enterprise|ltsc|iot-ltsc", value an ISO date.</summary>
    public Dictionary<string, string> WindowsSupportEnd { get; set; } = new();
    public List<string> SensitiveHostsDomains { get; set; } = new();
    /// <summary>Keyed "0x%08X", upper case.</summary>
    public Dictionary<string, StopCodeDef> StopCodes { get; set; } = new();
    public List<MarkerRule> UnofficialOs { get; set; } = new();
    public List<TweakRule> Tweaks { get; set; } = new();
    public List<string> CoreServices { get; set; } = new();
    public CrackSignatures Cracks { get; set; } = new();
    public List<GameBenchmarkRule> GameBenchmarks { get; set; } = new();
}

/// <summary>A program the catalog flags: Kind is antivirus, optimizer, adware, pup or activator.</summary>
public sealed class SoftwareRule
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public LocText Reason { get; set; } = new();
    public bool ProblematicAv { get; set; }
    /// <summary>Case-insensitive regexes on the program name.</summary>
    public List<string> Names { get; set; } = new();
    /// <summary>When set, the publisher must match one of these too.</summary>
    public List<string> Publishers { get; set; } = new();

    /// <summary>
    /// Needs at least one name pattern to match. With no publisher patterns, any publisher passes,
    /// even null; otherwise the publisher must be non-null and match one. &amp;&amp; binds tighter
    /// than ||, which gives that grouping.
    /// </summary>
    public bool Matches(string name, string? publisher) =>
        Names.Any(n => Rx(n, name)) && (Publishers.Count == 0 || publisher != null && Publishers.Any(p => Rx(p, publisher)));

    /// <summary>
    /// Shared by the other rule types; an invalid pattern raises ArgumentException and is read as
    /// no match.
    /// </summary>
    internal static bool Rx(string pattern, string text)
    {
        try { return Regex.IsMatch(text, pattern, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, TimeSpan.FromSeconds(1)); }
        catch (ArgumentException) { return false; }
    }
}

public sealed class BrowserExtensionRule
{
    public string Id { get; set; } = "";
    public LocText Reason { get; set; } = new();
    public List<string> ExtensionIds { get; set; } = new();
    public List<string> Names { get; set; } = new();

    /// <summary>
    /// Matches on the name only, and a null name never matches.
    /// </summary>
    public bool Matches(string? name) => name != null && Names.Any(n => SoftwareRule.Rx(n, name));
}

public sealed class LatestDriver
{
    public string Version { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Date { get; set; }
    /// <summary>Regexes of the GPU names this driver serves; empty serves all.</summary>
    public List<string> Gpus { get; set; } = new();

    /// <summary>
    /// An empty list serves every GPU, even one with a null name; a non-empty list needs a name
    /// that matches.
    /// </summary>
    public bool Supports(string? gpuName) => Gpus.Count == 0 || gpuName != null && Gpus.Any(g => SoftwareRule.Rx(g, gpuName));
}

public sealed class SupportLinkRule
{
    /// <summary>"system" uses the system maker and model, anything else the motherboard's.</summary>
    public string Use { get; set; } = "system";
    /// <summary>
    /// Manufacturer substrings that select this rule.
    /// </summary>
    public List<string> ManufacturerContains { get; set; } = new();
    /// <summary>May hold {model} and {serial}.</summary>
    public string Url { get; set; } = "";
}

/// <summary>Traces of an unofficial Windows build or activator.</summary>
public sealed class MarkerRule
{
    /// <summary>
    /// Each list holds one kind of trace that identifies the named build or activator.
    /// </summary>
    public string Name { get; set; } = "";
    public List<string> OwnerContains { get; set; } = new();
    public List<string> OemContains { get; set; } = new();
    public List<string> Paths { get; set; } = new();
    public List<string> RegistryKeys { get; set; } = new();
    public List<string> TaskNames { get; set; } = new();
    public List<string> ServiceNames { get; set; } = new();
    public List<string> KmsHosts { get; set; } = new();
}

/// <summary>A registry value that betrays a "tweak": When is "exists", "equals:X" or "notequals:X".</summary>
public sealed class TweakRule
{
    /// <summary>
    /// Key and Value name the registry value that When tests.
    /// </summary>
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    public string When { get; set; } = "exists";
    public LocText Description { get; set; } = new();
}

/// <summary>
/// Pattern and name lists grouped by where each trace is looked for.
/// </summary>
public sealed class CrackSignatures
{
    public List<string> DownloadPatterns { get; set; } = new();
    public List<string> RepackPatterns { get; set; } = new();
    public List<string> ExecutedPatterns { get; set; } = new();
    public List<string> DefenderPatterns { get; set; } = new();
    public List<Item> KnownFolders { get; set; } = new();
    public List<Item> Files { get; set; } = new();
    public List<Item> Dirs { get; set; } = new();
    public List<Item> SteamFiles { get; set; } = new();
    public List<string> SteamProxyDlls { get; set; } = new();
    public List<Rule> SignedBinaries { get; set; } = new();
    public List<string> JetBrainsMarkers { get; set; } = new();
    public List<string> FirewallBlockedVendors { get; set; } = new();
    public List<string> KmsHosts { get; set; } = new();
    public List<string> ActivationDomains { get; set; } = new();
    public List<string> CrackSites { get; set; } = new();

    /// <summary>
    /// Pairs a name to look for with the label shown for it.
    /// </summary>
    public sealed class Item
    {
        public string Name { get; set; } = "";
        public string Label { get; set; } = "";
    }

    /// <summary>
    /// A label with the candidate paths it applies to.
    /// </summary>
    public sealed class Rule
    {
        public string Label { get; set; } = "";
        public List<string> Paths { get; set; } = new();
    }
}

/// <summary>A game's built-in benchmark: how to launch it and where to read its result.</summary>
public sealed class GameBenchmarkRule
{
    /// <summary>
    /// Defaults allow a 3-minute run with a 10-minute timeout and accept any result file ("*").
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int SteamAppId { get; set; }
    public string Args { get; set; } = "";
    /// <summary>Appended when a resolution is chosen; {w} and {h} are replaced.</summary>
    public string? ResolutionArgs { get; set; }
    public int Minutes { get; set; } = 3;
    public int TimeoutMinutes { get; set; } = 10;
    public string ResultDir { get; set; } = "";
    public string ResultFile { get; set; } = "*";
    public bool Recursive { get; set; }
    public string? CloseProcess { get; set; }
    /// <summary>
    /// The Json and Regex members are paired ways to pull the average, minimum and maximum from the
    /// result file.
    /// </summary>
    public string? AvgJson { get; set; }
    public string? MinJson { get; set; }
    public string? MaxJson { get; set; }
    public string? AvgRegex { get; set; }
    public string? MinRegex { get; set; }
    public string? MaxRegex { get; set; }
}
