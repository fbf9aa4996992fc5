/*
 * Data classes for TPM, virtualization-based security and OS-modification findings; each OS
 * category collects Evidence entries, each a name and a detail.
 */
namespace RallaTia.Core.Model;

/// <summary>Trusted Platform Module state.</summary>
public sealed class TpmInfo
{
    /// <summary>
    /// Nullable flags keep an unset value apart from false, and each of these properties stays null
    /// until assigned.
    /// </summary>
    public bool? Present { get; set; }
    public bool? Enabled { get; set; }
    public bool? Activated { get; set; }
    public string? SpecVersion { get; set; }
    public string? Manufacturer { get; set; }
}

/// <summary>Virtualization-based security state.</summary>
public sealed class VbsInfo
{
    public bool? Running { get; set; }
    public bool? HvciRunning { get; set; }
    public bool? CredentialGuard { get; set; }
}

/// <summary>
/// OS modifications: unofficial builds, activators, tweaks and disabled core services.
/// </summary>
public sealed class OsModifications
{
    /// <summary>
    /// Every list starts empty rather than null, so callers can add to it or enumerate it without a
    /// null check.
    /// </summary>
    public List<Evidence> UnofficialBuild { get; set; } = new();
    public List<Evidence> Activators { get; set; } = new();
    public List<Evidence> Tweaks { get; set; } = new();
    public List<Evidence> DisabledCoreServices { get; set; } = new();
}

public sealed class Evidence
{
    public string Name { get; set; } = "";
    public string Detail { get; set; } = "";

    /// <summary>
    /// Without arguments, Name and Detail stay empty strings; the two-argument form sets both.
    /// </summary>
    public Evidence() { }
    public Evidence(string name, string detail) { Name = name; Detail = detail; }
}
