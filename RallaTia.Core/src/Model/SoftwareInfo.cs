/*
 * Plain data holders for a machine's software side: installed programs, startup entries, scheduled
 * tasks, services, runtimes and browser extensions, all grouped under SoftwareInfo. Every list
 * starts as an empty list rather than null, so readers can enumerate without null checks. Startup
 * entries, tasks and services carry the same Signer/Signature pair, and programs and extensions
 * share the FlaggedAs catalog tag.
 */
namespace RallaTia.Core.Model;

public sealed class SoftwareInfo
{
    public List<InstalledProgram> Programs { get; set; } = new();
    public List<StartupEntry> Startup { get; set; } = new();
    public List<TaskEntry> ScheduledTasks { get; set; } = new();
    public List<ServiceEntry> Services { get; set; } = new();
    public RuntimesInfo Runtimes { get; set; } = new();
    public List<BrowserExtension> BrowserExtensions { get; set; } = new();
}

public sealed class InstalledProgram
{
    public string Name { get; set; } = "";
    public string? Version { get; set; }
    public string? Publisher { get; set; }
    public DateTime? InstallDate { get; set; }
    public long? SizeBytes { get; set; }
    public string? InstallLocation { get; set; }
    /// <summary>Registry key name (stable id for uninstall targets).</summary>
    public string RegistryKey { get; set; } = "";
    public string? UninstallString { get; set; }
    public string? QuietUninstallString { get; set; }
    /// <summary>The uninstall command is msiexec with a product code → silent removal is possible.</summary>
    public bool IsMsi { get; set; }
    public bool PerUser { get; set; }
    public bool Is64Bit { get; set; }
    /// <summary>Catalog tag, when the program is flagged.</summary>
    public string? FlaggedAs { get; set; }
}

public sealed class StartupEntry
{
    public string Name { get; set; } = "";
    public string? Command { get; set; }
    public string Location { get; set; } = "";
    /// <summary>
    /// Defaults to true, so an entry built without setting it counts as enabled, unlike
    /// TaskEntry.Enabled, which defaults to false.
    /// </summary>
    public bool Enabled { get; set; } = true;
    /// <summary>Resolved executable path.</summary>
    public string? ExecutablePath { get; set; }
    public string? Signer { get; set; }
    public string? Signature { get; set; }
    /// <summary>
    /// Nothing in this class ties these two together: Suspicious is set on its own and is not
    /// computed from whether SuspicionReasons has items.
    /// </summary>
    public List<string> SuspicionReasons { get; set; } = new();
    public bool Suspicious { get; set; }
}

public sealed class TaskEntry
{
    public string Path { get; set; } = "";
    /// <summary>Raw action command line.</summary>
    public string? Action { get; set; }
    public string? ExecutablePath { get; set; }
    public bool Enabled { get; set; }
    public string? Author { get; set; }
    public DateTime? LastRun { get; set; }
    public string? Signature { get; set; }
    public string? Signer { get; set; }
    /// <summary>
    /// Like the other fields here, Hidden is just stored; this class applies no rule linking it to
    /// Suspicious.
    /// </summary>
    public bool Hidden { get; set; }
    public List<string> SuspicionReasons { get; set; } = new();
    public bool Suspicious { get; set; }
}

public sealed class ServiceEntry
{
    public string Name { get; set; } = "";
    public string? DisplayName { get; set; }
    public string? State { get; set; }
    public string? StartMode { get; set; }
    public string? PathName { get; set; }
    public string? Signer { get; set; }
    public string? Signature { get; set; }
    public bool IsMicrosoft { get; set; }
}

public sealed class RuntimesInfo
{
    /// <summary>
    /// Plain bools, so "not installed" and "not checked" both read as false, while
    /// DirectXLegacyInstalled is nullable and keeps unknown as null.
    /// </summary>
    public bool VcRedist2015PlusX64 { get; set; }
    public bool VcRedist2015PlusX86 { get; set; }
    public string? DotNetFramework { get; set; }
    /// <summary>DX9 redistributable present.</summary>
    public bool? DirectXLegacyInstalled { get; set; }
    public List<string> VisualCppRedists { get; set; } = new();
    public List<string> DotNetRuntimes { get; set; } = new();
}

/// <summary>An extension installed in a browser profile.</summary>
public sealed class BrowserExtension
{
    /// <summary>chrome | edge | brave | opera | opera-gx | vivaldi | firefox.</summary>
    public string Browser { get; set; } = "";
    public string? Profile { get; set; }
    public string Id { get; set; } = "";
    public string? Name { get; set; }
    public string? Version { get; set; }
    /// <summary>
    /// Null means the enabled state is unknown, which is not the same as a known disabled
    /// extension.
    /// </summary>
    public bool? Enabled { get; set; }
    /// <summary>Catalog tag, when the extension is flagged.</summary>
    public string? FlaggedAs { get; set; }
}
