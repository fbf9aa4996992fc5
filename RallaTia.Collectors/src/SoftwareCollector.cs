/*
 * Builds the software section of a scan report from the Windows registry, the scheduled-task
 * folder, WMI, the file system and browser profile folders. Collect creates one SoftwareInfo,
 * attaches it to the report, and then fills its lists one step at a time, each step wrapped in
 * ctx.Safe and preceded by a progress status. Startup entries and scheduled tasks are handled the
 * same way: the executable is extracted from the command line, its Authenticode state is checked,
 * and Suspicion adds readable reasons that set the Suspicious flag. UserProfiles supplies profile
 * paths and SIDs to both the startup-folder scan and the browser-extension scan, and Runtimes
 * reads the program list produced by an earlier step.
 */
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;
using Microsoft.Win32;

namespace RallaTia.Collectors;

/// <summary>
/// Programs and UserProfiles are public and static, so they can be called without running the
/// collector.
/// </summary>
public sealed class SoftwareCollector : CollectorBase
{
    /// <summary>
    /// The two uninstall roots are the native registry view and the 32-bit redirected view. Each is
    /// read separately, so programs from both views are listed.
    /// </summary>
    private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
    private const string Uninstall32Path = @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall";

    public override string Id => ModuleIds.Software;

    public override TimeSpan Estimate => TimeSpan.FromSeconds(15);

    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        // The report receives the object before any step runs, so data filled by earlier steps is
        // already attached when a later step starts.
        var sw = new SoftwareInfo();
        ctx.Report.Software = sw;

        // The third argument rises from 0.05 to 0.9 across the six steps and is passed on as this
        // module's progress fraction.
        ctx.Status(Id, "Programmes installés", 0.05);
        ctx.Safe(Id, () => sw.Programs = Programs());

        ctx.Status(Id, "Programmes au démarrage", 0.25);
        ctx.Safe(Id, () => sw.Startup = Startup());

        ctx.Status(Id, "Tâches planifiées", 0.45);
        ctx.Safe(Id, () => sw.ScheduledTasks = Tasks(ct));

        ctx.Status(Id, "Services", 0.65);
        ctx.Safe(Id, () => sw.Services = Services(ct));

        ctx.Status(Id, "Composants d'exécution", 0.8);
        // This step must run after the Programs step because it searches sw.Programs for runtime
        // redistributables.
        ctx.Safe(Id, () => sw.Runtimes = Runtimes(sw.Programs));

        ctx.Status(Id, "Extensions des navigateurs", 0.9);
        ctx.Safe(Id, () => sw.BrowserExtensions = BrowserExtensions());
    }

    /// <summary>Programmes installés (64 bits + Wow6432Node + comptes chargés).</summary>
    public static List<InstalledProgram> Programs()
    {
        var list = new List<InstalledProgram>();

        // Appends one InstalledProgram for each uninstall subkey that passes the filters below.
        // The prefix is only used to build the RegistryKey text, and perUser and is64 are copied
        // onto the entry as given.
        void Read(RegistryHive hive, string path, string prefix, bool perUser, bool is64)
        {
            foreach (var key in Reg.SubKeys(hive, path))
            {
                var subPath = path + @"\" + key;
                var values = Reg.Values(hive, subPath);
                // The name is trimmed before the emptiness test, so a display name made only of
                // spaces counts as missing and the entry is skipped.
                var name = values.GetValueOrDefault("DisplayName")?.ToString()?.Trim();
                if (string.IsNullOrEmpty(name))
                    continue;
                // A SystemComponent value of 1, any ParentKeyName value, or an update, hotfix or
                // security-update release type marks a component or patch, and such entries are
                // dropped so that only standalone products remain.
                if (values.GetValueOrDefault("SystemComponent") is int sc && sc == 1)
                    continue;
                if (values.ContainsKey("ParentKeyName"))
                    continue;
                var releaseType = values.GetValueOrDefault("ReleaseType")?.ToString();
                if (releaseType is "Update" or "Hotfix" or "Security Update")
                    continue;
                var uninstall = values.GetValueOrDefault("UninstallString")?.ToString();
                // An entry with no uninstall command is still kept if it has a NoRemove value of
                // any type or a WindowsInstaller value stored as an integer. Otherwise it is
                // dropped.
                if (string.IsNullOrEmpty(uninstall)
                    && values.GetValueOrDefault("NoRemove") is null
                    && values.GetValueOrDefault("WindowsInstaller") is not int)
                    continue;

                DateTime? installed = null;
                var dateRaw = values.GetValueOrDefault("InstallDate")?.ToString();
                // InstallDate is accepted only as exactly eight characters in yyyyMMdd form. Any
                // other length, or an eight-character string that fails to parse, leaves the date
                // null.
                if (dateRaw is { Length: 8 }
                    && DateTime.TryParseExact(dateRaw, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                    installed = parsed;

                // EstimatedSize is read as kilobytes, so 2048 gives 2048 * 1024 = 2,097,152 bytes.
                // Multiplying by 1024L makes the product a long so large values don't overflow,
                // and zero or negative values give null. IsMsi is true when WindowsInstaller is 1,
                // or when the uninstall command mentions msiexec and the key name, with braces
                // removed, parses as a GUID.
                list.Add(new InstalledProgram
                {
                    Name = name,
                    Version = values.GetValueOrDefault("DisplayVersion")?.ToString(),
                    Publisher = values.GetValueOrDefault("Publisher")?.ToString()?.Trim(),
                    InstallDate = installed,
                    SizeBytes = values.GetValueOrDefault("EstimatedSize") is int ko && ko > 0 ? ko * 1024L : null,
                    InstallLocation = values.GetValueOrDefault("InstallLocation")?.ToString()?.Trim('"', ' '),
                    UninstallString = uninstall,
                    QuietUninstallString = values.GetValueOrDefault("QuietUninstallString")?.ToString(),
                    RegistryKey = prefix + @"\" + subPath,
                    IsMsi = values.GetValueOrDefault("WindowsInstaller") is 1
                            || (uninstall?.Contains("msiexec", StringComparison.OrdinalIgnoreCase) == true
                                && Guid.TryParse(key.Trim('{', '}'), out _)),
                    PerUser = perUser,
                    Is64Bit = is64
                });
            }
        }

        // The read order matters for the deduplication below, which keeps the first entry of each
        // group. A native machine-wide entry therefore wins over a 32-bit one, and both win over
        // per-user entries with the same name and version.
        Read(RegistryHive.LocalMachine, UninstallPath, "HKLM", perUser: false, is64: true);
        Read(RegistryHive.LocalMachine, Uninstall32Path, "HKLM", perUser: false, is64: false);
        // Only hives currently loaded under HKEY_USERS are read, using the SIDs that
        // Reg.LoadedUserSids returns.
        foreach (var sid in Reg.LoadedUserSids())
        {
            Read(RegistryHive.Users, sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", "HKU", perUser: true, is64: true);
            Read(RegistryHive.Users, sid + @"\SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", "HKU", perUser: true, is64: false);
        }

        // Duplicates are matched on lowercased name and version, with a missing version treated as
        // empty. "App" 1.0 and "APP" 1.0 collapse into one entry, while "App" with no version
        // stays separate from "App" 1.0. The result is sorted by name under the current culture,
        // ignoring case.
        return list
            .GroupBy(p => (p.Name.ToLowerInvariant(), (p.Version ?? "").ToLowerInvariant()))
            .Select(g => g.First())
            .OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>Programmes démarrés à l'ouverture de session.</summary>
    private static List<StartupEntry> Startup()
    {
        var list = new List<StartupEntry>();

        // Adds every named value of a Run-style key. approvedPath points to the StartupApproved
        // key that holds the enable flag; a null approvedPath means the key has no such flag, so
        // its entries are always reported as enabled.
        void AddRunKey(RegistryHive hive, string path, string label, string? approvedPath, RegistryHive approvedHive)
        {
            var values = Reg.Values(hive, path);
            foreach (var (name, value) in values)
            {
                // The unnamed default value of the key is skipped.
                if (string.IsNullOrEmpty(name))
                    continue;
                list.Add(Make(name, value?.ToString(), label,
                    approvedPath != null && IsDisabled(approvedHive, approvedPath, name)));
            }
        }

        // The native Run key is paired with StartupApproved\Run and the 32-bit Run key with
        // StartupApproved\Run32. RunOnce keys get no approval path.
        AddRunKey(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"HKLM\Run",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", RegistryHive.LocalMachine);
        AddRunKey(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", @"HKLM\Run (32 bits)",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32", RegistryHive.LocalMachine);
        AddRunKey(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", @"HKLM\RunOnce", null, RegistryHive.LocalMachine);
        foreach (var sid in Reg.LoadedUserSids())
        {
            // Per-user keys are read from HKEY_USERS for each loaded SID but are labelled HKCU.
            AddRunKey(RegistryHive.Users, sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Run", @"HKCU\Run",
                sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", RegistryHive.Users);
            AddRunKey(RegistryHive.Users, sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", @"HKCU\RunOnce", null, RegistryHive.Users);
        }

        // The common startup folder is checked against the machine's StartupApproved key. Each
        // user profile's folder is then checked against that user's own hive through its SID.
        var folders = new List<(string dir, string label, RegistryHive approvedHive, string approvedPath)>
        {
            (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Démarrage (tous)",
                RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder")
        };
        foreach (var (profile, sid) in UserProfiles())
            folders.Add((Path.Combine(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs\Startup"),
                "Démarrage (" + Path.GetFileName(profile) + ")", RegistryHive.Users,
                sid + @"\SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder"));

        foreach (var (dir, label, approvedHive, approvedPath) in folders)
        {
            if (!Directory.Exists(dir))
                continue;
            foreach (var file in Directory.EnumerateFiles(dir))
            {
                var fileName = Path.GetFileName(file);
                // desktop.ini holds folder settings and is not a startup item.
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                    continue;
                // Shortcuts are resolved to a quoted target plus arguments, and if resolution
                // returns null the shortcut path itself becomes the command. The StartupApproved
                // lookup uses the full file name with its extension, while the displayed name
                // drops the extension.
                string? target = fileName.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase)
                    ? ResolveShortcut(file) : file;
                list.Add(Make(Path.GetFileNameWithoutExtension(fileName), target ?? file, label,
                    IsDisabled(approvedHive, approvedPath, fileName)));
            }
        }

        return list;
    }

    /// <summary>
    /// Builds one entry by extracting the executable from the command, recording its signature
    /// state and signer, and then running Suspicion. The list of reasons alone decides the
    /// Suspicious flag, and Enabled is the inverse of the disabled flag from StartupApproved.
    /// </summary>
    private static StartupEntry Make(string name, string? command, string location, bool disabled)
    {
        var exe = CommandLine.ExtractExecutable(command);
        var entry = new StartupEntry
        {
            Name = name,
            Command = command,
            ExecutablePath = exe,
            Location = location,
            Enabled = !disabled
        };
        var sig = Authenticode.Check(exe);
        entry.Signature = sig.State.ToString();
        entry.Signer = sig.Signer;
        Suspicion(command, exe, sig, entry.SuspicionReasons);
        entry.Suspicious = entry.SuspicionReasons.Count > 0;
        return entry;
    }

    /// <summary>
    /// Appends reasons to the given list and never removes any. Commands run by a script host get
    /// only the command-line pattern checks and return early, while other executables get only the
    /// file and signature checks.
    /// </summary>
    private static void Suspicion(string? command, string? exe, SignatureInfo sig, List<string> reasons)
    {
        var cmd = command ?? "";
        if (CommandLine.IsScriptHost(exe))
        {
            // The encoded-command switch, or one of its listed abbreviations, needs whitespace on
            // both sides, so " -enc " followed by a payload matches but a switch at the very end
            // of the string does not.
            if (Regex.IsMatch(cmd, @"\s-(e|en|enc|enco|encodedcommand)\s", RegexOptions.IgnoreCase))
                reasons.Add("PowerShell encodé");
            // The hidden window style counts only when the command also names powershell. Both "-w
            // h" and "-windowstyle hidden" match.
            if (Regex.IsMatch(cmd, @"-w(indowstyle)?\s+h(idden)?", RegexOptions.IgnoreCase) && cmd.Contains("powershell", StringComparison.OrdinalIgnoreCase))
                reasons.Add("fenêtre cachée");
            // Remote code is reported only when the command has both an http(s) URL or a UNC path
            // such as \\host\share\ and one of the listed launcher names.
            if (Regex.IsMatch(cmd, @"(https?://|\\\\[\w.-]+\\)", RegexOptions.IgnoreCase)
                && Regex.IsMatch(cmd, "mshta|powershell|wscript|cscript|regsvr32", RegexOptions.IgnoreCase))
                reasons.Add("télécharge du code distant");
            // Flags a script or DLL path under an AppData, Temp or Users\Public folder. The [^"]*
            // part keeps the match inside a single quoted path.
            if (Regex.IsMatch(cmd, @"\\(appdata|temp|users\\public)\\[^""]*\.(js|jse|vbs|vbe|wsf|hta|ps1|dll|bat|cmd)", RegexOptions.IgnoreCase))
                reasons.Add("script dans un dossier utilisateur");
            return;
        }
        // Without an executable path, or when the file was not found, no signature-based checks
        // are possible.
        if (exe is null || sig.State == SignatureState.NotFound)
            return;
        // In a user-writable location, an invalid signature is reported as such, while an unsigned
        // file gets the user-folder reason.
        if ((sig.State is SignatureState.NotSigned or SignatureState.Invalid)
            && CommandLine.IsInUserWritableLocation(exe))
            reasons.Add(sig.State == SignatureState.Invalid ? "signature invalide" : "non signé dans un dossier utilisateur");
        var baseName = Path.GetFileNameWithoutExtension(exe);
        // A random-looking name is 12 or more letters or digits with fewer than two vowels.
        // "x7k2p9qz4mbt" has none and is flagged, while "backupservice" has several and is not.
        // Executables with trusted signatures skip this test.
        if (sig.State != SignatureState.Trusted
            && Regex.IsMatch(baseName, "^[a-z0-9]{12,}$", RegexOptions.IgnoreCase)
            && !Regex.IsMatch(baseName, "[aeiou]{1}.*[aeiou]", RegexOptions.IgnoreCase))
            reasons.Add("nom aléatoire");
        // A base name equal to a core Windows process name is flagged when its signature is not
        // trusted and it lies outside the Windows folder, for example C:\Users\Public\svchost.exe.
        if (sig.State != SignatureState.Trusted
            && Regex.IsMatch(baseName, "^(svchost|csrss|lsass|winlogon|explorer|services|smss|dwm|taskhostw|conhost)$", RegexOptions.IgnoreCase)
            && !exe.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase))
            reasons.Add("imite un processus Windows");
    }

    /// <summary>
    /// The StartupApproved value is binary. An entry counts as disabled only when the value exists,
    /// is non-empty and its first byte has the lowest bit set, so a first byte of 0x03 means
    /// disabled and 0x02 does not. A missing value means enabled.
    /// </summary>
    private static bool IsDisabled(RegistryHive hive, string approvedPath, string name)
        => Reg.Value(hive, approvedPath, name) is byte[] bytes && bytes.Length > 0 && (bytes[0] & 0x01) == 1;

    /// <summary>Résout un raccourci .lnk via WScript.Shell (late binding, sans dépendance COM).</summary>
    private static string? ResolveShortcut(string lnk)
    {
        try
        {
            // The ProgID is looked up at run time, so no interop assembly is referenced. If the
            // ProgID is not registered, the method returns null.
            var type = Type.GetTypeFromProgID("WScript.Shell");
            if (type is null)
                return null;
            dynamic shell = Activator.CreateInstance(type)!;
            try
            {
                dynamic sc = shell.CreateShortcut(lnk);
                string target = sc.TargetPath;
                string args = sc.Arguments;
                // A target of C:\App\a.exe with arguments /min becomes "C:\App\a.exe" /min. With
                // no arguments the result is just the quoted target, and an empty target gives
                // null.
                return string.IsNullOrEmpty(target) ? null : (string.IsNullOrEmpty(args) ? "\"" + target + "\"" : "\"" + target + "\" " + args);
            }
            finally
            {
                // The shell object is released in every case, including when reading the shortcut
                // throws.
                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
            }
        }
        catch
        {
            // Any COM or binding failure yields null, and the caller then falls back to the .lnk
            // path.
            return null;
        }
    }

    /// <summary>Tâches planifiées non-Microsoft (définitions XML).</summary>
    private static List<TaskEntry> Tasks(CancellationToken ct)
    {
        var list = new List<TaskEntry>();
        // Task definitions are XML files stored under System32\Tasks in a folder tree that follows
        // the task folders.
        var root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "Tasks");
        IEnumerable<string> files;
        try
        {
            // ToList forces the full enumeration inside the try, so an unreadable root returns an
            // empty list instead of throwing later in the loop. Inaccessible subfolders are
            // skipped.
            files = Directory.EnumerateFiles(root, "*", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true }).ToList();
        }
        catch
        {
            return list;
        }

        foreach (var file in files)
        {
            ct.ThrowIfCancellationRequested();
            // rel keeps its leading backslash, for example \Vendor\Updater, which is why the test
            // looks for \Microsoft\ at the start. Tasks in that folder are excluded.
            var rel = file[root.Length..];
            if (rel.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase))
                continue;
            // A file that fails to load, or whose content throws while being read, is dropped by
            // the empty catch, and the loop moves on.
            try
            {
                var doc = XDocument.Load(file);
                var task = doc.Root;
                // Child accepts a null parent, so a missing Actions or Settings element produces
                // null values instead of an exception.
                var actions = Child(task, "Actions");
                var exec = Child(actions, "Exec");
                var com = Child(actions, "ComHandler");
                var command = Child(exec, "Command")?.Value;
                var arguments = Child(exec, "Arguments")?.Value;
                var settings = Child(task, "Settings");
                // Action is the command with its arguments, or "COM " plus the handler's class id,
                // or null. Enabled is true unless Settings says false, and Hidden is true only
                // when it says true.
                var entry = new TaskEntry
                {
                    Path = rel,
                    Action = command != null ? (command + " " + arguments).Trim() : (com != null ? "COM " + Child(com, "ClassId")?.Value : null),
                    Enabled = !string.Equals(Child(settings, "Enabled")?.Value, "false", StringComparison.OrdinalIgnoreCase),
                    Hidden = string.Equals(Child(settings, "Hidden")?.Value, "true", StringComparison.OrdinalIgnoreCase),
                    Author = Child(Child(task, "RegistrationInfo"), "Author")?.Value
                };
                if (command != null)
                {
                    // A command without quotes is expanded and wrapped in quotes before the
                    // arguments are added, so a path with spaces is not split when the executable
                    // is extracted. A command that already contains quotes is passed as it stands.
                    var cmdLine = command.Contains('"') ? command : "\"" + Environment.ExpandEnvironmentVariables(command.Trim()) + "\" " + arguments;
                    entry.ExecutablePath = CommandLine.ExtractExecutable(cmdLine);
                    var sig = Authenticode.Check(entry.ExecutablePath);
                    entry.Signature = sig.State.ToString();
                    entry.Signer = sig.Signer;
                    // Suspicion receives the raw command and arguments, not the expanded form.
                    Suspicion(command + " " + arguments, entry.ExecutablePath, sig, entry.SuspicionReasons);
                    // A hidden task adds its own reason only as a fallback: no other reason was
                    // found, the signature is not trusted, and the executable is in a
                    // user-writable location.
                    if (entry.Hidden && sig.State != SignatureState.Trusted && entry.SuspicionReasons.Count == 0
                        && CommandLine.IsInUserWritableLocation(entry.ExecutablePath))
                        entry.SuspicionReasons.Add("tâche cachée");
                    entry.Suspicious = entry.SuspicionReasons.Count > 0;
                }
                // Tasks without an Exec action are still listed, but without signature or
                // suspicion data.
                list.Add(entry);
            }
            catch
            {
            }
        }
        return list.OrderBy(t => t.Path).ToList();
    }

    /// <summary>
    /// Matches on the local name only, so elements are found whatever XML namespace the task file
    /// declares. Returns the first match, or null.
    /// </summary>
    internal static XElement? Child(XElement? parent, string name)
        => parent?.Elements().FirstOrDefault(e => e.Name.LocalName == name);

    /// <summary>Services installés.</summary>
    private static List<ServiceEntry> Services(CancellationToken ct)
    {
        var list = new List<ServiceEntry>();
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // Each row is one service, and cancellation is checked before each row is handled.
        foreach (var row in Wmi.Query(@"root\cimv2",
                     "SELECT Name, DisplayName, State, StartMode, PathName FROM Win32_Service", 30))
        {
            ct.ThrowIfCancellationRequested();
            var path = row.Str("PathName");
            var exe = CommandLine.ExtractExecutable(path);
            // Services whose executable lies under the Windows folder are left out. A service
            // whose path yields no executable is kept.
            if (exe?.StartsWith(windows, StringComparison.OrdinalIgnoreCase) == true)
                continue;
            var sig = Authenticode.Check(exe);
            list.Add(new ServiceEntry
            {
                Name = row.Str("Name") ?? "",
                DisplayName = row.Str("DisplayName"),
                State = row.Str("State"),
                StartMode = row.Str("StartMode"),
                PathName = path,
                Signature = sig.State.ToString(),
                Signer = sig.Signer,
                IsMicrosoft = sig.Signer?.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) == true
            });
        }
        return list.OrderBy(s => s.DisplayName).ToList();
    }

    /// <summary>Prérequis d'exécution (VC++, .NET, DirectX).</summary>
    private static RuntimesInfo Runtimes(List<InstalledProgram> programs)
    {
        var info = new RuntimesInfo();
        // Visual C++ redistributable names are taken from the deduplicated program list, made
        // distinct, and sorted with the default comparer.
        var vc = programs.Where(p => p.Name.StartsWith("Microsoft Visual C++", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Name).Distinct().OrderBy(n => n).ToList();
        info.VisualCppRedists = vc;
        // A 2015-or-later x64 runtime counts as present if any listed name contains one of those
        // years or v14 together with x64, or if the registry Installed flag is 1. The x86 check
        // works the same way using the 32-bit registry view.
        info.VcRedist2015PlusX64 = vc.Any(n => Regex.IsMatch(n, "2015|2017|2019|2022|v14", RegexOptions.IgnoreCase) && n.Contains("x64", StringComparison.OrdinalIgnoreCase))
                                   || Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\VisualStudio\14.0\VC\Runtimes\x64", "Installed") == 1;
        info.VcRedist2015PlusX86 = vc.Any(n => Regex.IsMatch(n, "2015|2017|2019|2022|v14", RegexOptions.IgnoreCase) && n.Contains("x86", StringComparison.OrdinalIgnoreCase))
                                   || Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\VisualStudio\14.0\VC\Runtimes\x86", "Installed") == 1;
        // The Release number maps to the highest version whose threshold it reaches: 528040 gives
        // "4.8", and 500000 falls between thresholds and gives "4.7.2". Any positive value below
        // 394802 reports an older 4.x, and a missing or zero value gives null.
        var release = Reg.Int(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full", "Release");
        info.DotNetFramework = release switch
        {
            >= 533320 => "4.8.1",
            >= 528040 => "4.8",
            >= 461808 => "4.7.2",
            >= 461308 => "4.7.1",
            >= 460798 => "4.7",
            >= 394802 => "4.6.2",
            > 0 => "4.x (< 4.6.2)",
            _ => null
        };
        // Each version folder under dotnet\shared\<family> adds one entry made of the family name
        // and the folder name.
        var dotnet = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "dotnet", "shared");
        foreach (var family in new[] { "Microsoft.NETCore.App", "Microsoft.WindowsDesktop.App", "Microsoft.AspNetCore.App" })
        {
            var dir = Path.Combine(dotnet, family);
            if (Directory.Exists(dir))
                info.DotNetRuntimes.AddRange(Directory.GetDirectories(dir).Select(d => family + " " + Path.GetFileName(d)));
        }
        // Legacy DirectX is judged only by whether d3dx9_43.dll exists in the system folder.
        info.DirectXLegacyInstalled = File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "d3dx9_43.dll"));
        return info;
    }

    /// <summary>Profils utilisateur humains (chemin, SID).</summary>
    public static List<(string Path, string Sid)> UserProfiles()
    {
        var list = new List<(string, string)>();
        foreach (var sid in Reg.SubKeys(RegistryHive.LocalMachine,
                     @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList"))
        {
            // Only SIDs starting with S-1-5-21- are kept, which leaves out built-in system and
            // service accounts such as S-1-5-18.
            if (!sid.StartsWith("S-1-5-21-", StringComparison.Ordinal))
                continue;
            var path = Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList\" + sid, "ProfileImagePath");
            // The stored path is expanded from environment variables and kept only if that folder
            // exists, so every returned path can be used directly on the file system.
            if (path is not null && Directory.Exists(Environment.ExpandEnvironmentVariables(path)))
                list.Add((Environment.ExpandEnvironmentVariables(path), sid));
        }
        return list;
    }

    /// <summary>Extensions des navigateurs (Chrome, Edge, Brave, Vivaldi, Opera, Firefox).</summary>
    private static List<BrowserExtension> BrowserExtensions()
    {
        var list = new List<BrowserExtension>();

        // Scans the Default folder and every "Profile N" folder under a Chromium-style user-data
        // directory. Each profile is labelled user/folder, for example user/Profile 2.
        void Chromium(string userData, string browser, string user)
        {
            if (!Directory.Exists(userData))
                return;
            foreach (var profile in Directory.EnumerateDirectories(userData)
                         .Where(d => Path.GetFileName(d) == "Default" || Path.GetFileName(d).StartsWith("Profile ", StringComparison.Ordinal)))
                ChromiumProfile(profile, browser, user + "/" + Path.GetFileName(profile));
        }

        // Reads one profile's Extensions folder, in which each subfolder is named after an
        // extension id and holds one folder per installed version.
        void ChromiumProfile(string profileDir, string browser, string label)
        {
            var ext = Path.Combine(profileDir, "Extensions");
            if (!Directory.Exists(ext))
                return;
            foreach (var idDir in Directory.EnumerateDirectories(ext))
            {
                // The folder with the highest version is taken as the installed one. Each number of
                // "1.2.3_0" is padded, so that 10.0 sorts above 9.0.
                var version = Directory.EnumerateDirectories(idDir)
                    .OrderByDescending(v => string.Concat(Path.GetFileName(v).Split('.', '_').Select(n => n.PadLeft(10, '0'))), StringComparer.Ordinal).FirstOrDefault();
                // An id folder with no version folder, or whose chosen version has no
                // manifest.json, is skipped.
                var manifest = version == null ? null : Path.Combine(version, "manifest.json");
                if (manifest == null || !File.Exists(manifest))
                    continue;
                try
                {
                    // Manifests are parsed leniently, allowing comments and trailing commas. Any
                    // read or parse error drops only that extension.
                    using var doc = JsonDocument.Parse(File.ReadAllText(manifest),
                        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                    var root = doc.RootElement;
                    var name = root.TryGetProperty("name", out var n) ? n.GetString() : null;
                    // A localized name such as __MSG_appName__ is looked up as the key appName in
                    // the extension's locale files, starting with its default_locale or en. If no
                    // message is found, the raw placeholder is kept.
                    if (name?.StartsWith("__MSG_") == true)
                        name = ResolveMessage(version!, root.TryGetProperty("default_locale", out var dl) ? dl.GetString() : "en",
                                name[6..].TrimEnd('_')) ?? name;
                    list.Add(new BrowserExtension
                    {
                        Browser = browser,
                        Profile = label,
                        Id = Path.GetFileName(idDir),
                        Name = name,
                        Version = root.TryGetProperty("version", out var v) ? v.GetString() : null
                    });
                }
                catch
                {
                }
            }
        }

        // Reads the add-on list in each profile's extensions.json. A file that fails to parse
        // skips that profile only.
        void Firefox(string profilesDir, string user)
        {
            if (!Directory.Exists(profilesDir))
                return;
            foreach (var profile in Directory.EnumerateDirectories(profilesDir))
            {
                var extJson = Path.Combine(profile, "extensions.json");
                if (!File.Exists(extJson))
                    continue;
                try
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(extJson));
                    if (!doc.RootElement.TryGetProperty("addons", out var addons))
                        continue;
                    foreach (var addon in addons.EnumerateArray())
                    {
                        // Add-ons are kept only if their location is app-profile and their type is
                        // extension. An add-on missing either property passes that test.
                        if (addon.TryGetProperty("location", out var loc) && loc.GetString() != "app-profile")
                            continue;
                        if (addon.TryGetProperty("type", out var type) && type.GetString() != "extension")
                            continue;
                        // Name comes from defaultLocale.name when defaultLocale is an object.
                        // Enabled copies the active flag when it is a JSON boolean and is null
                        // otherwise.
                        list.Add(new BrowserExtension
                        {
                            Browser = "Firefox",
                            Profile = user + "/" + Path.GetFileName(profile),
                            Id = addon.TryGetProperty("id", out var id) ? id.GetString() ?? "" : "",
                            Name = addon.TryGetProperty("defaultLocale", out var dl) && dl.ValueKind == JsonValueKind.Object
                                   && dl.TryGetProperty("name", out var name2) ? name2.GetString() : null,
                            Version = addon.TryGetProperty("version", out var ver) ? ver.GetString() : null,
                            Enabled = addon.TryGetProperty("active", out var active)
                                      && active.ValueKind is JsonValueKind.True or JsonValueKind.False
                                ? active.GetBoolean() : null
                        });
                    }
                }
                catch
                {
                }
            }
        }

        // Every profile from UserProfiles is scanned for each browser, and the profile folder name
        // serves as the user label.
        foreach (var (profile, _) in UserProfiles())
        {
            var user = Path.GetFileName(profile);
            Chromium(Path.Combine(profile, @"AppData\Local\Google\Chrome\User Data"), "Chrome", user);
            Chromium(Path.Combine(profile, @"AppData\Local\Microsoft\Edge\User Data"), "Edge", user);
            Chromium(Path.Combine(profile, @"AppData\Local\BraveSoftware\Brave-Browser\User Data"), "Brave", user);
            Chromium(Path.Combine(profile, @"AppData\Local\Vivaldi\User Data"), "Vivaldi", user);
            // Opera : un seul profil, pas de sous-dossier « Default »
            ChromiumProfile(Path.Combine(profile, @"AppData\Roaming\Opera Software\Opera Stable"), "Opera", user + "/Default");
            ChromiumProfile(Path.Combine(profile, @"AppData\Roaming\Opera Software\Opera GX Stable"), "Opera GX", user + "/Default");
            Firefox(Path.Combine(profile, @"AppData\Roaming\Mozilla\Firefox\Profiles"), user);
        }

        return list;
    }

    /// <summary>Résout "__MSG_key__" dans les messages.json des locales.</summary>
    private static string? ResolveMessage(string extDir, string? locale, string key)
    {
        // Locale folders are tried in this order: the given locale or en, then fr, en and en_US.
        // The first file that contains the key, matched case-insensitively, decides the result and
        // returns its message, or null if it has none. An unreadable file moves the search on to
        // the next locale.
        foreach (var loc in new[] { locale ?? "en", "fr", "en", "en_US" })
        {
            var path = Path.Combine(extDir, "_locales", loc, "messages.json");
            if (!File.Exists(path))
                continue;
            try
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(path),
                    new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
                foreach (var item in doc.RootElement.EnumerateObject())
                    if (item.Name.Equals(key, StringComparison.OrdinalIgnoreCase))
                        return item.Value.TryGetProperty("message", out var m) ? m.GetString() : null;
            }
            catch
            {
            }
        }
        return null;
    }
}
