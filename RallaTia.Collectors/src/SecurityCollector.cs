/*
 * Creates a SecurityInfo, attaches it to the report, and fills it in six passes, each wrapped in
 * ctx.Safe and announced with a progress fraction. The passes cover antivirus products from
 * SecurityCenter2, then Defender status, exclusions and recent threats, then firewall profiles,
 * then UAC and SmartScreen, then members of the local administrators group, and finally a crack
 * scan. Values come from WMI queries and from the 64-bit registry view. Static helpers resolve the
 * localized administrators group name, filter exclusion lists, and read firewall flags so that a
 * policy value is tried before the local setting.
 */
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;

using Microsoft.Win32;

using System;
using System.Linq;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Threading;

namespace RallaTia.Collectors;

/// <summary>Antivirus, Defender, pare-feu, UAC, exclusions, comptes admin — zéro appel d'API Windows Security.</summary>
public sealed class SecurityCollector : CollectorBase
{
    public override string Id => ModuleIds.Security;
    public override TimeSpan Estimate => TimeSpan.FromSeconds(45);

    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        var sec = new SecurityInfo();
        ctx.Report.Security = sec;

        ctx.Status(Id, "Antivirus", 0.1);
        ctx.Safe(Id, () =>
        {
            // Each product's productState is split into bytes. For example, 0x61100 gives a second
            // byte (st >> 8 & 0xFF) of 0x11, so Enabled is true, and a low byte of 0x00, so
            // UpToDate is true.
            foreach (var r in Wmi.TryQuery(@"root\SecurityCenter2", "SELECT displayName, productState, pathToSignedProductExe FROM AntiVirusProduct"))
            {
                // A missing productState becomes 0, which yields Enabled false and UpToDate true.
                long st = r.Long("productState") ?? 0;
                string name = r.Str("displayName") ?? "?";
                // IsDefender is true when the display name starts with either Defender product
                // name, or when the exe path starts with the windowsdefender: scheme.
                sec.Antivirus.Add(new AntivirusProduct
                {
                    Name = name,
                    Enabled = ((st >> 8) & 0xFF) is 0x10 or 0x11,
                    UpToDate = (st & 0xFF) == 0,
                    IsDefender = name.StartsWith("Windows Defender", StringComparison.OrdinalIgnoreCase)
                                 || name.StartsWith("Microsoft Defender", StringComparison.OrdinalIgnoreCase)
                                 || r.Str("pathToSignedProductExe")?.StartsWith("windowsdefender:", StringComparison.OrdinalIgnoreCase) == true,
                    ExePath = r.Str("pathToSignedProductExe"),
                });
            }
        });

        ctx.Status(Id, "Microsoft Defender", 0.3);
        ctx.Safe(Id, () =>
        {
            var d = sec.Defender;
            // Only the first MSFT_MpComputerStatus row is used. If there is none, these status
            // fields keep whatever SecurityInfo.Defender already held.
            var st = Wmi.TryQuery(@"root\Microsoft\Windows\Defender",
                "SELECT AntivirusEnabled, RealTimeProtectionEnabled, IsTamperProtected, AntivirusSignatureAge, AMRunningMode FROM MSFT_MpComputerStatus")
                .FirstOrDefault();
            if (st is not null)
            {
                d.AntivirusEnabled = st.Bool("AntivirusEnabled");
                d.RealTimeProtection = st.Bool("RealTimeProtectionEnabled");
                d.TamperProtection = st.Bool("IsTamperProtected");
                // A signature age of 60000 or more is stored as null, the same as a missing value.
                d.SignatureAgeDays = st.Int("AntivirusSignatureAge") is < 60000 ? st.Int("AntivirusSignatureAge") : null;
                // Passive/EDR = un AUTRE antivirus actif prend le relais (pas une panne de Defender).
                string? amMode = st.Str("AMRunningMode");
                d.PassiveMode = amMode is not null
                    && (amMode.Contains("Passive", StringComparison.OrdinalIgnoreCase)
                        || amMode.Contains("EDR", StringComparison.OrdinalIgnoreCase));
            }

            // Exclusion lists are replaced only when a preference row exists.
            var pref = Wmi.TryQuery(@"root\Microsoft\Windows\Defender",
                "SELECT ExclusionPath, ExclusionProcess, ExclusionExtension FROM MSFT_MpPreference").FirstOrDefault();
            if (pref is not null)
            {
                // Clean drops blank entries and entries starting with "N/A".
                d.ExclusionPaths = Clean(pref.StrArray("ExclusionPath"));
                d.ExclusionProcesses = Clean(pref.StrArray("ExclusionProcess"));
                d.ExclusionExtensions = Clean(pref.StrArray("ExclusionExtension"));
            }

            // True when either policy value is exactly 1. Missing keys or other values count as
            // not disabled.
            d.DisabledByPolicy = Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows Defender",
                                         "DisableAntiSpyware", RegistryView.Registry64) == 1
                                 || Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows Defender\Real-Time Protection",
                                            "DisableRealtimeMonitoring", RegistryView.Registry64) == 1;

            // The 30-day window is measured in local time. Detections without a readable
            // InitialDetectionTime are dropped.
            var since = DateTime.Now.AddDays(-30);
            var threats = Wmi.TryQuery(@"root\Microsoft\Windows\Defender",
                "SELECT ThreatID, InitialDetectionTime FROM MSFT_MpThreatDetection")
                .Where(t => t.Date("InitialDetectionTime") is { } dt && dt >= since).ToList();
            // This counts detection rows, not distinct threats, so one threat detected twice
            // counts as 2.
            d.RecentThreats = threats.Count;
            if (threats.Count > 0)
            {
                // Names are looked up only when there are recent detections. Null IDs are removed
                // and duplicate IDs collapsed before matching against MSFT_MpThreat.
                var ids = threats.Select(t => t.Long("ThreatID")).Where(i => i is not null).Distinct().ToList();
                foreach (var th in Wmi.TryQuery(@"root\Microsoft\Windows\Defender", "SELECT ThreatID, ThreatName FROM MSFT_MpThreat"))
                {
                    if (ids.Contains(th.Long("ThreatID"))
                        && th.Str("ThreatName") is { } name)
                        d.ThreatNames.Add(name);
                }
            }
        });

        ctx.Status(Id, "Pare-feu", 0.6);
        ctx.Safe(Id, () =>
        {
            // Each profile uses the policy value first and falls back to the local value. The
            // private profile is read locally under the key name StandardProfile. When both values
            // are absent the profile is null.
            sec.Firewall = new FirewallInfo
            {
                // Policies\WindowsFirewall est lisible sans élévation quelle que soit l'ACL de FirewallPolicy.
                Domain = ReadFwGpo("DomainProfile") ?? ReadFwLocal("DomainProfile"),
                Private = ReadFwGpo("PrivateProfile") ?? ReadFwLocal("StandardProfile"),
                Public = ReadFwGpo("PublicProfile") ?? ReadFwLocal("PublicProfile"),
            };
        });

        ctx.Status(Id, "Contrôle de compte et SmartScreen", 0.75);
        ctx.Safe(Id, () =>
        {
            int? lua = Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                               "EnableLUA", RegistryView.Registry64);
            // A missing EnableLUA counts as enabled. Any value other than 1, such as 0, counts as
            // disabled.
            sec.UacEnabled = lua is null || lua == 1;

            int? prompt = Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                                  "ConsentPromptBehaviorAdmin", RegistryView.Registry64);
            int? secDesk = Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
                                   "PromptOnSecureDesktop", RegistryView.Registry64);
            // ConsentPromptBehaviorAdmin 0 gives level 0. A value of 5 gives level 1 when
            // PromptOnSecureDesktop is 0, and level 2 otherwise, including when it is missing. A
            // value of 2 gives level 3. Anything else gives null.
            sec.UacLevel = prompt switch
            {
                0 => 0,
                5 when secDesk == 0 => 1,
                5 => 2,
                2 => 3,
                _ => null,
            };

            string? ss = Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer",
                                 "SmartScreenEnabled", RegistryView.Registry64);
            int? ssPolicy = Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\System",
                                    "EnableSmartScreen", RegistryView.Registry64);
            // The policy value wins, with 1 meaning true and any other number false. Otherwise,
            // any Explorer value except "Off" means true. With neither value present the result is
            // null.
            sec.SmartScreenEnabled = ssPolicy is not null ? ssPolicy == 1
                : ss is not null ? !ss.Equals("Off", StringComparison.OrdinalIgnoreCase)
                : null;
        });

        ctx.Status(Id, "Comptes administrateurs", 0.9);
        ctx.Safe(Id, () =>
        {
            // Nom du groupe localisé via SID (« Administrateurs » en français).
            string admin = AdminGroupName();
            // Only memberships whose GroupComponent names this machine and the resolved local
            // group name are returned.
            foreach (var m in Wmi.TryQuery(@"root\cimv2", @"SELECT GroupComponent, PartComponent FROM Win32_GroupUser WHERE GroupComponent=""Win32_Group.Domain='" +
                                                          System.Environment.MachineName + "',Name='" + admin + "'\""))
            {
                // The name is taken from the first Name="..." in the member path, so
                // Win32_UserAccount.Domain="PC",Name="Bob" yields Bob. The domain is discarded,
                // and rows with no match are skipped.
                var nm = Regex.Match(m.Str("PartComponent") ?? "", "Name=\"([^\"]+)\"");
                if (nm.Success)
                    sec.LocalAdmins.Add(nm.Groups[1].Value);
            }
        });

        ctx.Status(Id, "Logiciels piratés (cracks)", 0.95);
        // The crack list comes from the current rules, and the scan receives the cancellation
        // token.
        ctx.Safe(Id, () => sec.Cracks =
            CrackScanner.Scan(ctx.Report, RallaTia.Core.Analysis.RulesProvider.Current.Lists.Cracks, ct));
    }

    /// <summary>
    /// Translates the built-in administrators SID to an account name and strips any prefix up to
    /// the backslash, so "BUILTIN\Administrateurs" becomes "Administrateurs".
    /// </summary>
    private static string AdminGroupName()
    {
        string n = new SecurityIdentifier("S-1-5-32-544").Translate(typeof(NTAccount)).Value;
        int i = n.IndexOf('\\');
        return i < 0 ? n : n[(i + 1)..];
    }

    private static System.Collections.Generic.List<string> Clean(string[] values) =>
        values.Where(v => !string.IsNullOrWhiteSpace(v) && !v.StartsWith("N/A", StringComparison.OrdinalIgnoreCase)).ToList();

    // FirewallPolicy (SharedAccess) est protégé par ACL : non lisible sans élévation. On lit donc d'abord la
    // copie de GPO dans Policies\WindowsFirewall (lisible), avec repli sur FirewallPolicy.
    internal static bool? ReadFwLocal(string profile) =>
        Reg.Int(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\" + profile,
                "EnableFirewall", RegistryView.Registry64) is int v ? v == 1 : null;

    /// <summary>
    /// Returns true for 1, false for any other integer, and null when the value is absent. The null
    /// is what lets the caller's ?? fall back to ReadFwLocal.
    /// </summary>
    internal static bool? ReadFwGpo(string profile) =>
        Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\WindowsFirewall\" + profile,
                "EnableFirewall", RegistryView.Registry64) is int v ? v == 1 : null;
}
