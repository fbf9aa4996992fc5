/*
 * Gathers the operating-system part of a scan report: version and build, activation and KMS host,
 * firmware and TPM/VBS state, boot timings, pending-reboot causes, and signs that the system has
 * been modified. Collect creates one OsInfo, attaches it to the report, then runs each step
 * through ctx.Safe with a progress status. Most steps read the registry (64-bit view), WMI or the
 * Diagnostics-Performance event log and write straight into that shared OsInfo. Marker, tweak and
 * core-service checks are driven by rule lists from RulesProvider, and bcdedit output is parsed
 * last.
 */
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.Management;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using RallaTia.Collectors.Native;
using RallaTia.Core.Analysis;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;
using Microsoft.Win32;

namespace RallaTia.Collectors;

// Systeme et demarrage : version, activation, firmware, TPM, VBS, temps de
// demarrage, redemarrage en attente ; modifications : builds non officiels,
// tweaks, services, bcdedit.
public sealed class OsCollector : CollectorBase
{
    public override string Id => ModuleIds.Os;
    public override TimeSpan Estimate => TimeSpan.FromSeconds(6);

    /// <summary>
    /// The report holds the OsInfo before any step runs, so whatever the steps fill in is already
    /// attached. Order matters: Markers reads RegisteredOwner and the OEM fields set by Version,
    /// and KmsHost set by Activation, so both must run before it.
    /// </summary>
    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        OsInfo os = new OsInfo();
        ctx.Report.Os = os;

        // Status fractions rise from 0.05 to 0.85 as the steps advance.
        ctx.Status(Id, "Version de Windows", 0.05);
        ctx.Safe(Id, () => Version(os));
        ctx.Status(Id, "Activation", 0.2);
        ctx.Safe(Id, () => Activation(os));
        ctx.Status(Id, "Sécurité du démarrage", 0.35);
        ctx.Safe(Id, () => Firmware(os));
        ctx.Status(Id, "Temps de démarrage", 0.4);
        ctx.Safe(Id, () => Boot(os.Boot));
        ctx.Status(Id, "Redémarrage en attente", 0.45);
        ctx.Safe(Id, () => PendingReboot(os));

        ctx.Status(Id, "Recherche de modifications du système", 0.55);
        var rules = RulesProvider.Current.Lists;
        ctx.Safe(Id, () => Markers(os, rules.UnofficialOs, os.Modifications.UnofficialBuild,
            checkOwner: true));
        ctx.Safe(Id, () => Tweaks(os, rules.Tweaks));
        ctx.Safe(Id, () => CoreServices(os, rules.CoreServices));
        ctx.Status(Id, "Paramètres de démarrage (bcdedit)", 0.85);
        ctx.Safe(Id, () => Bcd(os, ct));
    }

    /// <summary>
    /// Shared key for build, edition, version and owner values read in Version.
    /// </summary>
    private const string CurrentVersion =
        @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";

    // --- version -------------------------------------------------------------
    private static void Version(OsInfo os)
    {
        var win32 = Wmi.First(@"root\cimv2",
            "SELECT Caption, OSArchitecture, InstallDate, LastBootUpTime, OSLanguage, MUILanguages FROM Win32_OperatingSystem");

        // RtlGetVersion ignore le manifeste d'application et renvoie le
        // vrai numero de build.
        Native.Kernel32.OSVERSIONINFOEX v = new Native.Kernel32.OSVERSIONINFOEX
        { dwOSVersionInfoSize = Marshal.SizeOf<Native.Kernel32.OSVERSIONINFOEX>() };
        // Fills v in place; the build number comes from here rather than from WMI.
        Native.Kernel32.RtlGetVersion(ref v);
        os.Build = v.dwBuildNumber;
        os.Ubr = Reg.Int(RegistryHive.LocalMachine, CurrentVersion, "UBR",
            RegistryView.Registry64);

        // Drops the "Microsoft " prefix, so a caption such as "Microsoft Windows 10 Pro" becomes
        // "Windows 10 Pro".
        os.Caption = win32?.Str("Caption")?.Replace("Microsoft ", "");
        os.Edition = Reg.Str(RegistryHive.LocalMachine, CurrentVersion, "EditionID",
            RegistryView.Registry64);
        // Falls back to ReleaseId when DisplayVersion is absent.
        os.DisplayVersion = Reg.Str(RegistryHive.LocalMachine, CurrentVersion,
            "DisplayVersion", RegistryView.Registry64)
            ?? Reg.Str(RegistryHive.LocalMachine, CurrentVersion, "ReleaseId",
                RegistryView.Registry64);
        os.Architecture = win32?.Str("OSArchitecture");
        os.Language = CultureInfo.InstalledUICulture.Name;
        os.InstallDate = win32?.Date("InstallDate");
        os.LastBootUtc = win32?.Date("LastBootUpTime")?.ToUniversalTime();
        // TickCount64 is milliseconds since start; 9,000,000 ms gives 9,000,000 / 3,600,000 = 2.5
        // hours.
        os.UptimeHours = Math.Round(Environment.TickCount64 / 3_600_000.0, 1);
        // Build 22000 is the threshold used here for Windows 11; a caption still reading "Windows
        // 10" on such a build is rewritten to match.
        os.IsWindows11 = os.Build >= 22000;
        if (os.IsWindows11 && os.Caption?.Contains("Windows 10") == true)
        {
            os.Caption = os.Caption.Replace("Windows 10", "Windows 11");
        }
        os.RegisteredOwner = Reg.Str(RegistryHive.LocalMachine, CurrentVersion,
            "RegisteredOwner", RegistryView.Registry64);
        os.RegisteredOrganization = Reg.Str(RegistryHive.LocalMachine, CurrentVersion,
            "RegisteredOrganization", RegistryView.Registry64);
        os.OemManufacturer = Reg.Str(RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\OEMInformation",
            "Manufacturer", RegistryView.Registry64);
        os.OemSupportUrl = Reg.Str(RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\OEMInformation",
            "SupportURL", RegistryView.Registry64);
    }

    // --- activation ----------------------------------------------------------
    private static void Activation(OsInfo os)
    {
        // L'ApplicationID 55c92734... designe Windows ; seules les licences
        // dotees d'une cle partielle sont retenues.
        var license = Wmi.TryQuery(@"root\cimv2",
            "SELECT LicenseStatus, Description, KeyManagementServiceMachine, " +
            "DiscoveredKeyManagementServiceMachineName FROM SoftwareLicensingProduct " +
            "WHERE ApplicationID='55c92734-d682-4d71-983e-d6ec3f16059f' AND PartialProductKey IS NOT NULL", 60)
            .FirstOrDefault();
        // No matching licence, or a failed query, leaves only the status text and no activation,
        // channel or KMS data.
        if (license is null)
        {
            os.Activation.Status = "inconnu";
            return;
        }
        // LicenseStatus : 0=Sans licence, 1=Activé, 2=Période de grâce initiale,
        // 3=Période de grâce suppl., 4=Grâce non authentique, 5=Notification, 6=Grâce étendue.
        int s = license.Int("LicenseStatus") ?? 0;
        // A missing LicenseStatus counts as 0, so the status becomes "Sans licence" and Activated
        // is false.
        os.Activation.Activated = s == 1;
        os.Activation.Status = s switch
        {
            0 => "Sans licence",
            1 => "Activé",
            2 => "Période de grâce initiale",
            3 => "Période de grâce supplémentaire",
            4 => "Grâce non authentique",
            5 => "Notification",
            6 => "Grâce étendue",
            _ => "?",
        };
        // Le canal se lit dans la description de la licence.
        string desc = license.Str("Description") ?? "";
        // Checks run in this order, so a description holding both KMS and OEM markers is reported
        // as KMS; when none match, the raw description (empty if absent) is kept as the channel.
        os.Activation.Channel = desc.Contains("VOLUME_KMSCLIENT") ? "KMS"
            : desc.Contains("RETAIL") ? "Retail"
            : desc.Contains("OEM") ? "OEM"
            : desc.Contains("MAK") ? "MAK" : desc;
        os.Activation.IsKms = desc.Contains("VOLUME_KMSCLIENT");
        // KeyManagementServiceMachine renseigne le serveur configure
        // manuellement ; sa decouverte DNS est donnee a part.
        string? configured = license.Str("KeyManagementServiceMachine")
            ?? license.Str("DiscoveredKeyManagementServiceMachineName");
        // When the licence names no host, the service-wide setting is tried instead.
        if (string.IsNullOrEmpty(configured))
        {
            configured = Wmi.TryQuery(@"root\cimv2",
                "SELECT KeyManagementServiceMachine FROM SoftwareLicensingService", 30)
                .FirstOrDefault()?.Str("KeyManagementServiceMachine");
        }
        // Empty strings are normalised to null so later comparisons in Markers see no host.
        os.Activation.KmsHost = string.IsNullOrEmpty(configured) ? null : configured;
    }

    // --- firmware, Secure Boot, TPM, VBS -------------------------------------
    private static void Firmware(OsInfo os)
    {
        // Firmware type 2 maps to UEFI and 1 to BIOS; any other value, or a failed call, leaves it
        // null.
        os.FirmwareType = Native.Kernel32.GetFirmwareType(out int type)
            ? type == 2 ? "UEFI" : type == 1 ? "BIOS" : null
            : null;
        // A missing registry value leaves SecureBoot null (unknown) instead of false.
        os.SecureBoot = Reg.Int(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\SecureBoot\State",
                "UEFISecureBootEnabled", RegistryView.Registry64) is int secure
            ? secure == 1 : null;
        try
        {
            // SpecVersion is a comma-separated list whose first entry is kept, e.g. "2.0, 0, 1.59"
            // becomes "2.0".
            var tpm = Wmi.Query(@"root\cimv2\Security\MicrosoftTpm",
                "SELECT IsEnabled_InitialValue, IsActivated_InitialValue, SpecVersion, ManufacturerIdTxt FROM Win32_Tpm", 30)
                .FirstOrDefault();
            // No Win32_Tpm instance means no TPM, so Present is false.
            os.Tpm = tpm is not null
                ? new TpmInfo
                {
                    Present = true,
                    Enabled = tpm.Bool("IsEnabled_InitialValue"),
                    Activated = tpm.Bool("IsActivated_InitialValue"),
                    SpecVersion = tpm.Str("SpecVersion")?.Split(',')[0],
                    Manufacturer = tpm.Str("ManufacturerIdTxt"),
                }
                : new TpmInfo { Present = false };
        }
        catch (ManagementException ex) when (ex.ErrorCode == ManagementStatus.AccessDenied)
        {
            // Sans droits suffisants, la presence du TPM reste inconnue.
            os.Tpm = new TpmInfo();
        }
        catch (UnauthorizedAccessException)
        {
            // Same outcome as the access-denied case: a default TpmInfo with presence not stated.
            os.Tpm = new TpmInfo();
        }
        catch (ManagementException)
        {
            // Any other WMI failure is read as no TPM; this filter-less clause must stay after the
            // access-denied one or that one would never run.
            os.Tpm = new TpmInfo { Present = false };
        }

        // Without a DeviceGuard instance, Vbs is left untouched.
        var guard = Wmi.TryQuery(@"root\Microsoft\Windows\DeviceGuard",
            "SELECT VirtualizationBasedSecurityStatus, SecurityServicesRunning FROM Win32_DeviceGuard", 30)
            .FirstOrDefault();
        if (guard is not null)
        {
            // SecurityServicesRunning : 1 = Credential Guard, 2 = HVCI.
            int[] running = guard.Array<int>("SecurityServicesRunning");
            // Status 2 is treated as VBS running; the other values count as not running.
            os.Vbs = new VbsInfo
            {
                Running = guard.Int("VirtualizationBasedSecurityStatus") == 2,
                CredentialGuard = running.AsSpan().Contains(1),
                HvciRunning = running.AsSpan().Contains(2),
            };
        }
    }

    // Boot --------------------------------------------------------------------
    private static void Boot(BootInfo boot)
    {
        // Null when HiberbootEnabled is absent, otherwise true only for 1.
        boot.FastStartup = Reg.Int(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Power",
                "HiberbootEnabled", RegistryView.Registry64) is int hiber
            ? hiber == 1 : null;
        // FwPOSTTime : duree passee dans le firmware, en millisecondes.
        if (Reg.Int(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\Session Manager\Power",
                "FwPOSTTime", RegistryView.Registry64) is int post && post > 0 && post < 600_000)
        {
            // The bounds reject zero and values of ten minutes or more; 12,340 ms becomes 12.3 s.
            boot.FirmwareSeconds = Math.Round(post / 1000.0, 1);
        }
        // Dernier demarrage mesure : le journal Diagnostics-Performance donne
        // la duree du chemin principal et des actions post-demarrage.
        using (EventLogReader? perf = Query(
            "Microsoft-Windows-Diagnostics-Performance/Operational",
            "*[System[EventID=100]]"))
        {
            // The reader runs newest first, so only the latest event 100 is read.
            if (perf?.ReadEvent() is EventRecord boot100)
            {
                using (boot100)
                {
                    var data = EventData(boot100);
                    // Converts a millisecond field to seconds with one decimal; a missing or
                    // unparsable field yields null.
                    double? Ms(string key) => data.TryGetValue(key, out string? v)
                        && double.TryParse(v, CultureInfo.InvariantCulture, out double ms)
                        ? Math.Round(ms / 1000, 1) : null;
                    boot.WindowsSeconds = Ms("MainPathBootTime");
                    boot.AppsSeconds = Ms("BootPostBootTime");
                    // Firmware time is added when known, e.g. BootTime 35,200 ms plus
                    // FirmwareSeconds 12.3 gives 47.5 s; without BootTime the total stays null.
                    boot.TotalSeconds = Ms("BootTime") is double runtime
                        ? Math.Round(runtime + (boot.FirmwareSeconds ?? 0), 1) : null;
                    // Stored in UTC like LastBootUtc.
                    boot.MeasuredUtc = boot100.TimeCreated?.ToUniversalTime();
                }
            }
        }
        // Composants lents des 30 derniers jours.
        Dictionary<string, BootDelay> slow = new Dictionary<string, BootDelay>(
            StringComparer.OrdinalIgnoreCase);
        using (EventLogReader? perf = Query(
            "Microsoft-Windows-Diagnostics-Performance/Operational",
            "*[System[(EventID=101 or EventID=102 or EventID=103) and TimeCreated[timediff(@SystemTime) <= 2592000000]]]"))
        {
            // Reads at most 300 events, newest first; a null reader ends the loop at once.
            for (int n = 0; n < 300 && perf is not null; n++)
            {
                EventRecord? rec = perf.ReadEvent();
                if (rec is null) { break; }
                using (rec)
                {
                    var data = EventData(rec);
                    // Prefers a non-empty FriendlyName, then Name, then "?" so each event has a
                    // grouping key.
                    string name = data.GetValueOrDefault("FriendlyName") is { Length: > 0 } friendly
                        ? friendly
                        : data.GetValueOrDefault("Name") ?? "?";
                    // Events without a numeric DegradationTime are skipped but still count toward
                    // the 300.
                    if (!double.TryParse(data.GetValueOrDefault("DegradationTime"),
                        CultureInfo.InvariantCulture, out double ms))
                    { continue; }
                    // Names group case-insensitively; Count counts events and DelaySeconds keeps
                    // the worst delay, not a sum.
                    if (!slow.TryGetValue(name, out BootDelay? delay))
                    { slow[name] = delay = new BootDelay { Name = name }; }
                    delay.Count++;
                    delay.DelaySeconds = Math.Max(delay.DelaySeconds, Math.Round(ms / 1000, 1));
                }
            }
        }
        // Keeps only items delayed by at least one second, then the ten worst, slowest first.
        boot.SlowItems = slow.Values.Where(s => s.DelaySeconds >= 1)
            .OrderByDescending(s => s.DelaySeconds).Take(10).ToList();
    }

    // Lecteur du journal en ordre inverse (dernier evenement en premier) ;
    // null en cas d'echec.
    private static EventLogReader? Query(string log, string xpath)
    {
        try
        {
            // Both callers test for null, so a missing log or bad query only skips that part of
            // Boot.
            return new EventLogReader(new EventLogQuery(log, PathType.LogName, xpath)
            { ReverseDirection = true });
        }
        catch { return null; }
    }

    // Les <Data Name="..."> du contenu XML d'un evenement.
    private static Dictionary<string, string> EventData(EventRecord e)
    {
        // Keys compare case-insensitively; a repeated Name keeps the last value.
        var data = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Matching on the local name ignores the event XML namespace.
            foreach (XElement n in XDocument.Parse(e.ToXml()).Descendants()
                .Where(n => n.Name.LocalName == "Data"))
            {
                string? name = n.Attribute("Name")?.Value;
                if (name is not null) { data[name] = n.Value; }
            }
        }
        catch { }
        // On a parse failure the dictionary holds whatever was read before it, possibly nothing.
        return data;
    }

    // --- redemarrage en attente ----------------------------------------------
    // Trois sources connues : CBS, Windows Update, et les renommages differes.
    private static void PendingReboot(OsInfo os)
    {
        // Reasons are appended to the list already on OsInfo, and PendingReboot reflects every
        // entry in it.
        var reasons = os.PendingRebootReasons;
        if (Reg.KeyExists(RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
            RegistryView.Registry64))
        {
            reasons.Add("Component Based Servicing");
        }
        if (Reg.KeyExists(RegistryHive.LocalMachine,
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
            RegistryView.Registry64))
        {
            reasons.Add("Windows Update");
        }
        // Only a multi-string value counts; any other type becomes null through the cast and is
        // ignored.
        string[]? pfro = Reg.Value(RegistryHive.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\Session Manager",
            "PendingFileRenameOperations", RegistryView.Registry64) as string[];
        if (pfro is { Length: > 0 }) { reasons.Add("PendingFileRenameOperations"); }
        os.PendingReboot = reasons.Count > 0;
    }

    // --- marqueurs OEM / cles / taches / services / KMS ----------------------
    private static void Markers(OsInfo os, List<MarkerRule> rules,
        List<Evidence> output, bool checkOwner)
    {
        // Owner and organisation are joined with " | " so one substring test covers both; the trim
        // in the evidence removes the separator when a side is empty.
        string owner = os.RegisteredOwner + " | " + os.RegisteredOrganization;
        string oem = os.OemManufacturer + " | " + os.OemSupportUrl;
        // Lazy, so the Tasks folder is scanned only when some rule actually lists task names, and
        // at most once per call.
        Lazy<HashSet<string>> tasks = new Lazy<HashSet<string>>(TaskNames);

        foreach (MarkerRule rule in rules)
        {
            // checkOwner is tested inside the filter, so with false no owner evidence is produced.
            foreach (string o in rule.OwnerContains
                .Where(o => checkOwner && owner.Contains(o, StringComparison.OrdinalIgnoreCase)))
            {
                // Several matching substrings add identical evidence; the grouping at the end
                // keeps one.
                output.Add(new Evidence(rule.Name, "Propriétaire enregistré : " + owner.Trim(' ', '|')));
            }
            foreach (string o in rule.OemContains
                .Where(o => oem.Contains(o, StringComparison.OrdinalIgnoreCase)))
            {
                output.Add(new Evidence(rule.Name, "Informations OEM : " + oem.Trim(' ', '|')));
            }
            // Les chemins peuvent porter des variables d'environnement.
            foreach (string path in rule.Paths)
            {
                // Expansion happens before the existence test, so "%ProgramData%\x" is checked at
                // its real location.
                string full = Environment.ExpandEnvironmentVariables(path);
                if (File.Exists(full) || Directory.Exists(full))
                {
                    output.Add(new Evidence(rule.Name, full));
                }
            }
            foreach (string key in rule.RegistryKeys)
            {
                // Each key names its own hive; see SplitKey for prefixes and the default.
                var (hive, sub) = SplitKey(key);
                if (Reg.KeyExists(hive, sub, RegistryView.Registry64))
                { output.Add(new Evidence(rule.Name, key)); }
            }
            foreach (string t in rule.TaskNames.Where(t => tasks.Value.Contains(t)))
            {
                output.Add(new Evidence(rule.Name, "Tâche planifiée : " + t));
            }
            // A service counts as present when its key exists under Services, whatever its start
            // type.
            foreach (string s in rule.ServiceNames.Where(s => Reg.KeyExists(
                RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + s, RegistryView.Registry64)))
            {
                output.Add(new Evidence(rule.Name, "Service : " + s));
            }
            // Matches the host exactly or followed by a port, so rule "h" matches both "h" and
            // "h:1688"; a null KmsHost never matches.
            foreach (string h in rule.KmsHosts.Where(h =>
                string.Equals(os.Activation.KmsHost, h, StringComparison.OrdinalIgnoreCase)
                || (os.Activation.KmsHost?.StartsWith(h + ":", StringComparison.OrdinalIgnoreCase) ?? false)))
            {
                output.Add(new Evidence(rule.Name, "Serveur KMS : " + h));
            }
        }
        // Deduplicates on name plus detail and keeps the first occurrence, including any evidence
        // the list held before this call.
        List<Evidence> unique = output.GroupBy(e => e.Name + e.Detail)
            .Select(g => g.First()).ToList();
        output.Clear();
        output.AddRange(unique);
    }

    /// <summary>
    /// Scheduled tasks are stored as files under System32\Tasks; only file names are kept, so the
    /// folder of a task is ignored.
    /// </summary>
    private static HashSet<string> TaskNames()
    {
        HashSet<string> set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            "System32", "Tasks");
        try
        {
            // Inaccessible folders are skipped; any other failure leaves the set with what was
            // read so far.
            foreach (string f in Directory.EnumerateFiles(root, "*",
                new System.IO.EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }))
            {
                set.Add(Path.GetFileName(f));
            }
        }
        catch { }
        return set;
    }

    // --- tweaks du registre, services essentiels, parametres BCD -------------
    private static void Tweaks(OsInfo os, List<TweakRule> rules)
    {
        // A rule fires only when its registry value exists and its condition holds.
        foreach (TweakRule t in rules)
        {
            var (hive, sub) = SplitKey(t.Key);
            object? value = Reg.Value(hive, sub, t.Value, RegistryView.Registry64);
            if (value is null) { continue; }
            // DWORDs render unsigned, so -1 becomes "4294967295"; binary values render as hex
            // text, e.g. bytes 01 0A as "010A".
            string rendered = value switch
            {
                int i => ((uint)i).ToString(),
                long l => l.ToString(),
                byte[] b => Convert.ToHexString(b),
                _ => value.ToString() ?? "",
            };
            // The slices drop the prefixes "equals:" (7 chars) and "notequals:" (10 chars):
            // "equals:1" compares against "1"; an unknown condition never fires.
            bool fires = t.When switch
            {
                "exists" => true,
                _ when t.When.StartsWith("equals:") =>
                    rendered.Equals(t.When[7..], StringComparison.OrdinalIgnoreCase),
                _ when t.When.StartsWith("notequals:") =>
                    !rendered.Equals(t.When[10..], StringComparison.OrdinalIgnoreCase),
                _ => false,
            };
            if (fires)
            {
                // The French description is used as the evidence name, with key, value name and
                // rendered data as detail.
                os.Modifications.Tweaks.Add(new Evidence(t.Description.Get("fr"),
                    $"{t.Key}\\{t.Value} = {rendered}"));
            }
        }
    }

    private static void CoreServices(OsInfo os, List<string> services)
    {
        foreach (string s in services)
        {
            // Start 4 means disabled.
            int? start = Reg.Int(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Services\" + s, "Start", RegistryView.Registry64);
            if (start == 4)
            {
                os.Modifications.DisabledCoreServices.Add(new Evidence(s, "Start = 4 (désactivé)"));
            }
            else if (start is null && !Reg.KeyExists(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Services\" + s, RegistryView.Registry64)
                && s is "wuauserv" or "WinDefend" or "BITS" or "CryptSvc")
            {
                os.Modifications.DisabledCoreServices.Add(new Evidence(s, "service supprimé"));
            }
        }
    }

    private static void Bcd(OsInfo os, CancellationToken ct)
    {
        // Blocks until bcdedit ends or the 15-second limit passes; cancellation comes through ct.
        ProcessResult r = ProcessRunner.RunAsync(ProcessRunner.Sys("bcdedit.exe"),
            "/enum {current}", TimeSpan.FromSeconds(15), ct, null, null, true).GetAwaiter().GetResult();
        // A non-zero exit, for example without rights, records nothing.
        if (r.ExitCode != 0) { return; }
        // Parametres qui degradent le systeme : horloge et tick de la
        // plateforme, synchronisation TSC, x2APIC, hyperviseur non automatique,
        // controle d'integrite ou signature de test relaches, NX desactive.
        foreach (string line in r.StdOut.Split('\n'))
        {
            string trimmed = line.Trim();
            // Splits once at the first space and trims, so "hypervisorlaunchtype    Off" gives
            // "hypervisorlaunchtype" and "Off".
            string[] parts = trimmed.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries);
            // Headers, separators and lines without a value are skipped.
            if (parts.Length < 2) { continue; }
            string p = parts[0].ToLowerInvariant();
            // For these settings any value counts except hypervisorlaunchtype set to Auto.
            bool degrading = (p is "disabledynamictick" or "useplatformclock"
                or "useplatformtick" or "tscsyncpolicy" or "x2apicpolicy"
                or "hypervisorlaunchtype")
                && !(p == "hypervisorlaunchtype" && parts[1].Equals("Auto", StringComparison.OrdinalIgnoreCase));
            // Both English and French "Yes" spellings are accepted, since bcdedit output follows
            // the system language.
            degrading = degrading || ((p == "nointegritychecks" || p == "testsigning")
                && (parts[1].Equals("Yes", StringComparison.OrdinalIgnoreCase)
                    || parts[1].Equals("Oui", StringComparison.OrdinalIgnoreCase)));
            // NX counts only when set to AlwaysOff.
            if (degrading || (p == "nx" && parts[1].Equals("AlwaysOff", StringComparison.OrdinalIgnoreCase)))
            {
                // bcdedit findings go into the same Tweaks list as registry tweaks.
                os.Modifications.Tweaks.Add(new Evidence("bcdedit " + p, trimmed));
            }
        }
    }

    /// <summary>
    /// Splits at the first backslash: "HKCU\Software\X" gives CurrentUser and "Software\X"; a key
    /// with no backslash gives an empty subkey, and any unrecognised prefix falls back to
    /// LocalMachine.
    /// </summary>
    public static (Microsoft.Win32.RegistryHive Hive, string Sub) SplitKey(string key)
    {
        int i = key.IndexOf('\\');
        string hive = i < 0 ? key : key[..i];
        string sub = i < 0 ? "" : key[(i + 1)..];
        return (hive.ToUpperInvariant() switch
        {
            "HKLM" or "HKEY_LOCAL_MACHINE" => Microsoft.Win32.RegistryHive.LocalMachine,
            "HKCU" or "HKEY_CURRENT_USER" => Microsoft.Win32.RegistryHive.CurrentUser,
            "HKU" or "HKEY_USERS" => Microsoft.Win32.RegistryHive.Users,
            "HKCR" or "HKEY_CLASSES_ROOT" => Microsoft.Win32.RegistryHive.ClassesRoot,
            _ => Microsoft.Win32.RegistryHive.LocalMachine,
        }, sub);
    }
}
