/*
 * Scans a Windows machine for traces of cracked or repacked software and activation tools, and
 * returns a deduplicated list of at most 150 CrackEvidence items. Scan compiles the signature
 * patterns once and resolves the Steam libraries once. It then runs fifteen independent passes
 * over folders, Steam files, file signatures, registry keys, firewall rules, Prefetch files,
 * report data, hosts entries, user downloads, torrent client data and browser histories. Every
 * pass appends to one shared list, so the order of passes decides which duplicate survives and
 * which items fall past the cap. Slow passes are bounded by time budgets, entry counts, byte
 * limits and a per-regex match timeout.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;
using RallaTia.Core.Analysis;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace RallaTia.Collectors;

/// <summary>
/// Recherche de traces de crack, de repacks et d'outils d'activation.
/// </summary>
public static class CrackScanner
{
    /// <summary>
    /// Wall-clock limit for the whole install-folder walk; folders still in the queue when it
    /// expires are never looked at.
    /// </summary>
    private static readonly TimeSpan FolderBudget = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Shared by BrowserHistories and SearchFile through one Stopwatch, so it bounds all history
    /// files together rather than each file.
    /// </summary>
    private static readonly TimeSpan HistoryBudget = TimeSpan.FromSeconds(15);
    /// <summary>
    /// Match timeout given to every regex built by Compile; IsMatch treats a timeout as a non-match
    /// for that pattern only.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Folder names that the install walk never descends into. Matching is case-insensitive on the
    /// bare name, so a subfolder named "Users" is skipped on every drive and at every depth. A
    /// skipped folder is still tested against the signatures itself; only its contents are not
    /// enqueued.
    /// </summary>
    private static readonly HashSet<string> Skip = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "WindowsApps", "Microsoft", "Windows Defender", "Windows NT", "Common Files", "dotnet",
        "Microsoft Office", "Microsoft Visual Studio", "Reference Assemblies", "Windows Kits", "MSBuild",
        "node_modules", ".git", "$Recycle.Bin", "System Volume Information", "Users", "ProgramData",
        "PerfLogs", "Recovery", "Intel", "NVIDIA Corporation", "AMD", "Package Cache", "Installer",
        "WinSxS", "downloading", "shadercache",
    };

    /// <summary>
    /// Extensions of the files that Downloads tests against the patterns; directories are always
    /// tested, whatever this set holds.
    /// </summary>
    private static readonly HashSet<string> DownloadExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".msi", ".zip", ".rar", ".7z", ".iso", ".bin", ".torrent", ".dll", ".bat", ".cmd", ".ps1",
        ".vbs", ".scr", ".tar", ".gz", ".001"
    };
    /// <summary>
    /// Cap on file system entries counted across all roots of the install walk, checked both by the
    /// queue loop and inside each directory's enumeration.
    /// </summary>
    private const int MaxEntries = 400_000;
    /// <summary>
    /// 200 MiB (200 × 1,048,576 = 209,715,200 bytes) per history file. It is checked before each 4
    /// MiB read, so up to one extra buffer can be read past it.
    /// </summary>
    private const long MaxHistoryBytes = 200L << 20;

    /// <summary>
    /// Resolves a known folder by its GUID; a return value of 0 is the success HRESULT, and only
    /// then is the out path used.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, [MarshalAs(UnmanagedType.LPWStr)] out string path);

    public static List<CrackEvidence> Scan(DiagReport report, CrackSignatures sig, CancellationToken ct)
    {
        // Shared sink for every pass; duplicates are allowed here and removed only at the end.
        var found = new List<CrackEvidence>();
        // Compiled without RegexOptions.IgnoreCase, so these three lists are case-sensitive unless
        // a pattern opts in itself; only Defender's threat patterns get IgnoreCase.
        var downloadRx = Compile(sig.DownloadPatterns);
        var repackRx = Compile(sig.RepackPatterns);
        var executedRx = Compile(sig.ExecutedPatterns);
        // Materialized once because SteamLibraries is a lazy iterator that reads the registry and
        // a file, and three consumers need the same list.
        var steamLibs = SteamLibraries().ToList();

        // Chaque passe est indépendante : une branche défaillante (clé absente, ACL,
        // droit manquant...) ne doit pas faire perdre tout le diagnostic.
        void Safe(Action action) { ct.ThrowIfCancellationRequested(); try { action(); } catch (OperationCanceledException) { throw; } catch { } }
        // Passes run in this order; when the 150 cap is reached, later passes lose their items
        // first.
        Safe(() => KnownFolders(sig, found));
        Safe(() => InstallFolders(sig, repackRx, steamLibs, found, ct));
        Safe(() => SteamInjection(sig, steamLibs, found));
        Safe(() => PatchedBinaries(sig, found));
        Safe(() => JetBrains(sig, found));
        Safe(() => Firewall(sig, found));
        Safe(() => OfficeKms(sig, found));
        Safe(() => Repacks(report, repackRx, found));
        Safe(() => Prefetch(executedRx, found));
        Safe(() => Bam(executedRx, repackRx, found));
        Safe(() => Defender(report, sig, downloadRx, repackRx, executedRx, found));
        Safe(() => Hosts(report, sig, found));
        Safe(() => Downloads(downloadRx, repackRx, found));
        Safe(() => Torrents(downloadRx, repackRx, found));
        Safe(() => BrowserHistories(sig, found, ct));

        // Two findings are duplicates when they share Kind, Label and Path, ignoring case; a null
        // Path is part of the key. The first occurrence, in pass order, is kept before the cap of
        // 150 is applied.
        return found
            .GroupBy(c => (c.Kind, Label: c.Label.ToLowerInvariant(), c.Path?.ToLowerInvariant()))
            .Select(g => g.First())
            .Take(150)
            .ToList();
    }

    // ----- Dossiers de cracks connus ---------------------------------------

    private static void KnownFolders(CrackSignatures sig, List<CrackEvidence> found)
    {
        foreach (var f in sig.KnownFolders)
        {
            // Expand returns null when a placeholder is left unresolved, so such entries are
            // skipped instead of being probed as literal paths.
            var path = Expand(f.Name);
            if (path != null && Directory.Exists(path))
                found.Add(new CrackEvidence { Kind = "game", Label = f.Label, Path = path });
        }
    }

    // ----- Dossiers de jeux piratés ----------------------------------------

    private static void InstallFolders(CrackSignatures sig, List<Regex> repackRx, List<string> steamLibs, List<CrackEvidence> found, CancellationToken ct)
    {
        // Lookup from marker name to label. GroupBy followed by First keeps the first label when
        // the signature list repeats a name, where ToDictionary alone would throw on the duplicate
        // key.
        var byFile = sig.Files.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Label, StringComparer.OrdinalIgnoreCase);
        var byDir = sig.Dirs.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Label, StringComparer.OrdinalIgnoreCase);
        var sw = Stopwatch.StartNew();
        var entries = 0;
        // Holds the directories already reported, so one game folder yields a single finding even
        // if several markers match. It is also read later to skip Steam DLL checks in those
        // folders.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var steamApiDlls = new List<string>(); // DLL Steam trouvées, à inspecter
        // Breadth-first queue seeded with the roots, each at depth 3. A root allows three more
        // levels of descent, so entries up to four levels below it are examined.
        var roots = new Queue<(string path, int depth)>(Roots(steamLibs));
        // Roots can overlap, for example a secondary drive root and its Program Files folder; this
        // set makes each directory enumerate only once.
        var visited = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        while (roots.Count > 0 && sw.Elapsed < FolderBudget && entries < MaxEntries)
        {
            ct.ThrowIfCancellationRequested();
            var (dir, depth) = roots.Dequeue();
            // The visited check happens on dequeue, so a directory may sit in the queue twice but
            // is listed only once.
            if (!visited.Add(dir)) continue;
            try
            {
                var di = new DirectoryInfo(dir);
                // Skipping reparse points keeps the walk out of junctions and symlink loops;
                // inaccessible entries are dropped instead of throwing.
                var opts = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint };
                foreach (var entry in di.EnumerateFileSystemInfos("*", opts))
                {
                    entries++;
                    if (entry is DirectoryInfo sub)
                    {
                        // A known subfolder name marks its parent, dir, as the game folder. If
                        // that parent was already recorded, seen.Add fails and the repack check
                        // below still runs on this subfolder.
                        if (byDir.GetValueOrDefault(sub.Name) is { } label && seen.Add(dir))
                            found.Add(new CrackEvidence { Kind = "game", Label = label, Path = dir });
                        else if (IsMatch(repackRx, sub.Name) && seen.Add(sub.FullName))
                            found.Add(new CrackEvidence { Kind = "repack", Label = "Dossier de jeu ou logiciel piraté (repack)", Path = sub.FullName });
                        // Descent continues whether or not the subfolder matched; depth 0 folders
                        // are examined but their children are not queued.
                        if (depth > 0 && !Skip.Contains(sub.Name))
                            roots.Enqueue((sub.FullName, depth - 1));
                    }
                    else
                    {
                        // Same rule as for folders: the marker file's containing directory is
                        // reported, once per directory.
                        if (byFile.GetValueOrDefault(entry.Name) is { } label && seen.Add(dir))
                            found.Add(new CrackEvidence { Kind = "game", Label = label, Path = dir });
                        // Steam API DLLs are only collected here; their signatures are checked
                        // after the walk, so the costly Authenticode check runs at most 200 times.
                        if (entry.Name.Equals("steam_api.dll", StringComparison.OrdinalIgnoreCase) || entry.Name.Equals("steam_api64.dll", StringComparison.OrdinalIgnoreCase))
                            steamApiDlls.Add(entry.FullName);
                    }
                    // Stops mid-directory when the global cap is hit; the outer loop condition
                    // then ends the walk too.
                    if (entries >= MaxEntries) break;
                }
            }
            catch { }
        }

        // Jeu Steam au crack : jeu copié hors de Steam avec une DLL Steam modifiée.
        foreach (var api in steamApiDlls.Take(200))
        {
            var gameDir = Path.GetDirectoryName(api)!;
            // DLLs inside a Steam library are skipped; this relies on each library path ending in
            // a backslash, so "D:\Steam\" does not prefix "D:\SteamGames". Folders already
            // reported are skipped as well.
            if (seen.Contains(gameDir) || steamLibs.Any(l => api.StartsWith(l, StringComparison.OrdinalIgnoreCase))) continue;
            // Only Broken and Stripped states count; any other state returned by
            // Authenticode.Check is not reported.
            var state = Authenticode.Check(api).State;
            if (state is SignatureState.Broken or SignatureState.Stripped && seen.Add(gameDir))
                found.Add(new CrackEvidence { Kind = "game", Label = "Jeu Steam copié hors de Steam, avec une DLL Steam modifiée (émulateur de crack)", Path = gameDir });
        }
    }

    /// <summary>Racines à explorer : bibliothèques Steam, Program Files, dossiers de jeux et disques secondaires.</summary>
    private static IEnumerable<(string path, int depth)> Roots(List<string> steamLibs)
    {
        // Used to tell the system drive from other fixed drives; falls back to C:\ when no root
        // can be derived.
        var sysRoot = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? @"C:\";
        foreach (var lib in steamLibs)
            if (Directory.Exists(Path.Combine(lib, "steamapps", "common")))
                yield return (Path.Combine(lib, "steamapps", "common"), 3);

        // Only ready fixed drives are walked, so removable, network and optical drives are never
        // scanned.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
        {
            var root = drive.RootDirectory.FullName;
            foreach (var top in new[] { "Program Files", "Program Files (x86)" })
                if (Directory.Exists(Path.Combine(root, top))) yield return (Path.Combine(root, top), 3);
            // Dossiers de jeux : uniquement sur le disque système
            if (string.Equals(root, sysRoot, StringComparison.OrdinalIgnoreCase))
            {
                // These folders are only probed on the system drive, because on other drives the
                // whole root is already walked and would include them.
                foreach (var games in new[] { "Games", "Jeux", "Jeux vidéo", "Epic Games", "GOG Games", @"Program Files\Epic Games" })
                    if (Directory.Exists(Path.Combine(root, games))) yield return (Path.Combine(root, games), 3);
            }
            else
            {
                // On a non-system drive the walk starts at the root, with Skip filtering
                // system-like folders such as Users or ProgramData.
                yield return (root, 3); // disques dédiés aux jeux
            }
        }
    }

    // ----- Injection de DLL dans Steam -------------------------------------

    private static void SteamInjection(CrackSignatures sig, List<string> steamLibs, List<CrackEvidence> found)
    {
        // Without a Steam install recorded in HKCU, this pass finds nothing.
        var steam = SteamPath();
        if (steam == null || !Directory.Exists(steam)) return;

        foreach (var f in sig.SteamFiles)
        {
            var path = Path.Combine(steam, f.Name);
            // A name with '*' is treated as a wildcard only in its last segment: the part before
            // it must be an existing directory, and at most three matches are reported per
            // signature.
            if (f.Name.Contains('*'))
            {
                var dir = Path.GetDirectoryName(path)!;
                if (Directory.Exists(dir))
                    foreach (var hit in Directory.EnumerateFileSystemEntries(dir, Path.GetFileName(path)).Take(3))
                        found.Add(new CrackEvidence { Kind = "injected", Label = f.Label, Path = hit });
            }
            else if (File.Exists(path) || Directory.Exists(path))
                found.Add(new CrackEvidence { Kind = "injected", Label = f.Label, Path = path });
        }

        // DLL proxy à la racine de Steam : signée ⇒ notre propre outil, non signée ⇒ injection.
        foreach (var dll in sig.SteamProxyDlls)
        {
            var path = Path.Combine(steam, dll);
            if (!File.Exists(path)) continue;
            // Per the comment above, only unsigned or tampered proxy DLLs are reported; a DLL with
            // a valid signature is ignored.
            var state = Authenticode.Check(path).State;
            if (state is SignatureState.Broken or SignatureState.Stripped)
                found.Add(new CrackEvidence { Kind = "injected", Label = $"DLL non signée « {dll} » injectée dans Steam (débloqueur de jeux)", Path = path });
        }
    }

    // ----- Binaires système modifiés ---------------------------------------

    private static void PatchedBinaries(CrackSignatures sig, List<CrackEvidence> found)
    {
        foreach (var rule in sig.SignedBinaries)
        {
            // Each path pattern is expanded for environment variables, then globbed. Duplicates
            // across patterns are removed, ignoring case, and at most 20 candidates per rule are
            // checked.
            foreach (var candidate in rule.Paths.SelectMany(p => Glob(Environment.ExpandEnvironmentVariables(p))).Distinct(StringComparer.OrdinalIgnoreCase).Take(20))
            {
                var info = Authenticode.Check(candidate);
                // The label records which of the two states was found: signature removed or
                // signature broken.
                if (info.State is SignatureState.Broken or SignatureState.Stripped)
                    found.Add(new CrackEvidence
                    {
                        Kind = "patched",
                        Label = $"{rule.Label} : fichier modifié ({(info.State == SignatureState.Stripped ? "signature supprimée" : "signature cassée")})",
                        Path = candidate,
                    });
            }
        }
    }

    // ----- IDE JetBrains craqués -------------------------------------------

    private static void JetBrains(CrackSignatures sig, List<CrackEvidence> found)
    {
        // Empty marker list ends the pass before any disk access.
        if (sig.JetBrainsMarkers.Count == 0) return;
        var configFiles = new List<string>();

        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "JetBrains");
        if (Directory.Exists(appData))
            configFiles.AddRange(Directory.EnumerateFiles(appData, "*.vmoptions",
                new EnumerationOptions { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true }));

        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
            configFiles.AddRange(Glob(Path.Combine(root, "JetBrains", "*", "bin", "*.vmoptions")));

        foreach (var file in configFiles.Take(50))
        {
            // Only the first 64 KiB of each file is read, which is enough for option files; null
            // means the read failed.
            var text = ReadSmallText(file, 64 << 10);
            if (text != null && sig.JetBrainsMarkers.Any(m => text.Contains(m, StringComparison.OrdinalIgnoreCase)))
                found.Add(new CrackEvidence { Kind = "jetbrains", Label = "IDE JetBrains cracké (ja-netfilter)", Path = file });
        }
    }

    // ----- Pare-feu : blocage des activateurs ------------------------------

    private static void Firewall(CrackSignatures sig, List<CrackEvidence> found)
    {
        if (sig.FirewallBlockedVendors.Count == 0) return;
        // Each value under this key is one rule string with '|'-separated Key=Value fields.
        using var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy\FirewallRules");
        if (key == null) return;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var name in key.GetValueNames())
        {
            if (key.GetValue(name) is not string rule) continue;
            var app = ParseBlockedApp(rule);
            if (app == null) continue;
            // A vendor matches when the blocked program path contains "\Vendor\" as a whole
            // segment. For example, vendor Foo matches C:\Program Files\Foo\app.exe but not
            // C:\FooBar\app.exe.
            var vendor = sig.FirewallBlockedVendors.FirstOrDefault(v => app.Contains($"\\{v}\\", StringComparison.OrdinalIgnoreCase));
            // seen limits the output to one finding per vendor, however many of its programs are
            // blocked.
            if (vendor != null && seen.Add(vendor))
                found.Add(new CrackEvidence { Kind = "firewall", Label = $"Pare-feu : les programmes {vendor} sont bloqués (méthode des versions crackées)", Path = app });
        }
    }

    /// <summary>Extrait le chemin d'un programme d'une règle de pare-feu bloquante.</summary>
    public static string? ParseBlockedApp(string rule)
    {
        // For example, "v2.30|Action=Block|Active=TRUE|Dir=Out|App=%ProgramFiles%\Foo\a.exe|"
        // yields the expanded %ProgramFiles%\Foo\a.exe. Allow rules, inactive rules and rules
        // without an App field yield null.
        var fields = rule.Split('|');
        bool Has(string k, string v) => fields.Any(f => f.Equals($"{k}={v}", StringComparison.OrdinalIgnoreCase));
        if (!Has("Action", "Block") || !Has("Active", "TRUE")) return null;
        var app = fields.FirstOrDefault(f => f.StartsWith("App=", StringComparison.OrdinalIgnoreCase));
        // app[4..] drops the "App=" prefix; environment variables stored in the rule are expanded
        // so the path can be compared.
        return app == null ? null : Environment.ExpandEnvironmentVariables(app[4..]);
    }

    // ----- Office activé par KMS pirate ------------------------------------

    private static void OfficeKms(CrackSignatures sig, List<CrackEvidence> found)
    {
        // Both registry views are read because the value can be stored under either one; the first
        // pirate host found ends the loop, so at most one finding is added.
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
            using var osppRoot = hklm.OpenSubKey(@"SOFTWARE\Microsoft\OfficeSoftwareProtectionPlatform");
            var kms = osppRoot?.GetValue("KeyManagementServiceName") as string;
            if (kms != null && IsPirateKms(kms, sig.KmsHosts))
            {
                found.Add(new CrackEvidence { Kind = "tool", Label = $"Office activé par un serveur KMS pirate ({kms})" });
                break;
            }
        }
    }

    public static bool IsPirateKms(string host, IEnumerable<string> known)
    {
        host = host.Trim();
        if (host.Length == 0) return false;
        // "::1" is kept whole because splitting it on ':' would give an empty name; any other host
        // drops a ":port" suffix.
        var name = host == "::1" ? host : host.Split(':')[0];
        return name.StartsWith("127.", StringComparison.Ordinal) || name.StartsWith("0.", StringComparison.Ordinal)
            || name == "::1" || known.Any(k => name.Equals(k, StringComparison.OrdinalIgnoreCase));
    }

    // ----- Logiciels installés (Programs & Features) -----------------------

    private static void Repacks(DiagReport report, List<Regex> repackRx, List<CrackEvidence> found)
    {
        // A report without a software section gives an empty list, so the pass adds nothing.
        foreach (var p in report.Software?.Programs ?? new())
        {
            // A program is reported when either its name or its publisher matches a repack
            // pattern; a missing publisher is tested as an empty string, which IsMatch rejects.
            if (!IsMatch(repackRx, p.Name) && !IsMatch(repackRx, p.Publisher ?? "")) continue;
            found.Add(new CrackEvidence
            {
                Kind = "repack",
                Label = $"Programme installé : {p.Name}" + (string.IsNullOrWhiteSpace(p.Publisher) ? "" : $" ({p.Publisher})"),
                Path = p.InstallLocation,
            });
        }
    }

    // ----- Prefetch : preuve d'exécution -----------------------------------

    private static void Prefetch(List<Regex> executedRx, List<CrackEvidence> found)
    {
        // Prefetch files record executed programs; the pass is skipped where the folder is absent.
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");
        if (!Directory.Exists(dir)) return;
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*.pf").Take(5000))
        {
            var name = PrefetchExeName(f.Name);
            if (name == null || !IsMatch(executedRx, name)) continue;
            // The file's last write time is shown as the date of the last run.
            found.Add(new CrackEvidence { Kind = "executed", Label = $"Programme lancé : {name} (dernière fois le {f.LastWriteTime:dd/MM/yyyy})", Path = f.FullName });
        }
    }

    /// <summary>Extrait le nom d'un exécutable d'un nom de fichier Prefetch.</summary>
    public static string? PrefetchExeName(string file)
    {
        // For example, "SETUP.EXE-1A2B3C4D.pf" gives "SETUP.EXE"; names without the 8-hex-digit
        // hash suffix give null.
        var m = Regex.Match(file, @"^(.+)-[0-9A-F]{8}\.pf$", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null;
    }

    // ----- BAM : exécuté même sur Windows 11 -------------------------------

    private static void Bam(List<Regex> executedRx, List<Regex> repackRx, List<CrackEvidence> found)
    {
        // Both key locations are tried and missing ones are skipped; each subkey is one user SID
        // whose value names are executable paths.
        foreach (var root in new[] { @"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings", @"SYSTEM\CurrentControlSet\Services\bam\UserSettings" })
        {
            using var key = Registry.LocalMachine.OpenSubKey(root);
            if (key == null) continue;
            foreach (var sid in key.GetSubKeyNames())
            {
                using var sub = key.OpenSubKey(sid);
                foreach (var value in sub?.GetValueNames() ?? Array.Empty<string>())
                {
                    // Value names that are not paths are skipped. For the rest, the file name is
                    // tested against executed patterns and the full path against repack patterns.
                    if (!value.Contains('\\')) continue;
                    var name = value[(value.LastIndexOf('\\') + 1)..];
                    if (IsMatch(executedRx, name) || IsMatch(repackRx, value))
                        found.Add(new CrackEvidence { Kind = "executed", Label = $"Programme lancé : {name}", Path = DevicePathToDos(value) });
                }
            }
        }
    }

    private static string DevicePathToDos(string path)
    {
        // "\Device\HarddiskVolume3\Games\a.exe" becomes "…\Games\a.exe". Other forms are returned
        // unchanged.
        var m = Regex.Match(path, @"^\\Device\\HarddiskVolume\d+(\\.*)$", RegexOptions.IgnoreCase);
        return m.Success ? "…" + m.Groups[1].Value : path; // le volume est ambigu
    }

    // ----- Microsoft Defender : menaces et exclusions ----------------------

    private static void Defender(DiagReport report, CrackSignatures sig, List<Regex> downloadRx, List<Regex> repackRx, List<Regex> executedRx, List<CrackEvidence> found)
    {
        // Threat patterns alone are case-insensitive, since threat names come with varying case.
        var threatRx = Compile(sig.DefenderPatterns, RegexOptions.IgnoreCase); // ex. Crack:Win32/Keygen
        var d = report.Security?.Defender;
        // Each matching threat name becomes its own finding, with no path.
        foreach (var threat in d?.ThreatNames ?? new())
            if (IsMatch(threatRx, threat))
                found.Add(new CrackEvidence { Kind = "defender", Label = threat });

        foreach (var ex in (d?.ExclusionPaths ?? new()).Concat(d?.ExclusionProcesses ?? new()))
        {
            // The leaf is the last path segment after trailing backslashes are removed. For
            // example, "C:\Games\Crack\" → "Crack", tested against executed patterns; the full
            // string is tested against download and repack patterns.
            var leaf = ex.TrimEnd('\\'); leaf = leaf[(leaf.LastIndexOf('\\') + 1)..];
            if (IsMatch(downloadRx, ex) || IsMatch(repackRx, ex) || IsMatch(executedRx, leaf))
                found.Add(new CrackEvidence { Kind = "exclusion", Label = "Exclusion Microsoft Defender pour un crack", Path = ex });
        }
    }

    // ----- hosts : redirection des serveurs de licence ---------------------

    private static void Hosts(DiagReport report, CrackSignatures sig, List<CrackEvidence> found)
    {
        foreach (var entry in report.Network?.HostsEntries ?? new())
        {
            var parts = entry.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || parts[0] != "0.0.0.0" && parts[0] != "127.0.0.1" && parts[0] != "::1" && parts[0] != "::") continue;
            // Every hostname after the address is compared, ignoring case, and the whole hosts
            // line is kept as the label.
            if (parts.Skip(1).Any(p => sig.ActivationDomains.Any(d => p.Equals(d, StringComparison.OrdinalIgnoreCase))))
                found.Add(new CrackEvidence { Kind = "hosts", Label = entry });
        }
    }

    // ----- Fichiers suspects du profil -------------------------------------

    private static void Downloads(List<Regex> downloadRx, List<Regex> repackRx, List<CrackEvidence> found)
    {
        // Either root may be missing: KnownFolder returns null on failure, and both roots are
        // checked before use.
        var roots = new[] { KnownFolder("{374DE290-123F-4565-9164-39C4925E467B}") /* Téléchargements, guid figé partout */, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory) };
        foreach (var root in roots)
        {
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) continue;
            // Depth 2 covers files inside folders unpacked from archives, without walking the
            // whole profile tree.
            var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = true, MaxRecursionDepth = 2, AttributesToSkip = FileAttributes.ReparsePoint };
            // At most 30,000 entries are listed per root, including entries that the extension
            // filter then drops.
            foreach (var entry in new DirectoryInfo(root).EnumerateFileSystemInfos("*", opts).Take(30_000))
            {
                if (!(entry is DirectoryInfo || DownloadExtensions.Contains(entry.Extension))) continue; // dossiers, archives, EXE, DLL, scripts
                if (IsMatch(downloadRx, entry.Name) || IsMatch(repackRx, entry.Name))
                    found.Add(new CrackEvidence { Kind = "download", Label = entry.Name, Path = entry.FullName });
            }
        }
    }

    // ----- Torrents --------------------------------------------------------

    private static void Torrents(List<Regex> downloadRx, List<Regex> repackRx, List<CrackEvidence> found)
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var names = new List<(string Name, string Client)>();

        // qBittorrent : chaque torrent est sauvegardé ici tel quel
        var qb = Path.Combine(local, "qBittorrent", "BT_backup");
        // Names come from the torrent's own bencoded name field, so the displayed title holds even
        // when the backup file is named by hash.
        if (Directory.Exists(qb))
            foreach (var f in Directory.EnumerateFiles(qb, "*.torrent").Take(3000))
            {
                // Only the first 1 MiB is read, which usually contains the info section with its
                // name field; unreadable files give null and are skipped.
                var bytes = ReadPrefix(f, 1 << 20);
                var n = bytes != null ? TorrentName(bytes) : null;
                if (n != null)
                    names.Add((n, "qBittorrent"));
            }

        // uTorrent, BitTorrent, Deluge gardent leurs reprises dans un fichier unique.
        foreach (var (dir, client) in new[] { (Path.Combine(roaming, "uTorrent"), "µTorrent"), (Path.Combine(roaming, "BitTorrent"), "BitTorrent"), (Path.Combine(roaming, "deluge", "state"), "Deluge") })
        {
            if (!Directory.Exists(dir)) continue;
            // For these clients the torrent file name, without extension, stands in for the title.
            foreach (var f in Directory.EnumerateFiles(dir, "*.torrent").Take(3000))
                names.Add((Path.GetFileNameWithoutExtension(f), client));
            var dat = Path.Combine(dir, "resume.dat");
            if (File.Exists(dat))
            {
                // Up to 20 MiB of resume.dat is read. The pattern excludes ':', so a bencoded
                // string like "12:foo.torrent" usually yields "foo.torrent". A 2-second match
                // timeout throws, ending this pass through Scan's Safe.
                var bytes = ReadPrefix(dat, 20 << 20);
                if (bytes != null)
                    foreach (Match m in Regex.Matches(System.Text.Encoding.UTF8.GetString(bytes), @"[^\x00-\x1F:]{3,200}?\.torrent", RegexOptions.None, TimeSpan.FromSeconds(2)))
                        names.Add((Path.GetFileNameWithoutExtension(m.Value), client));
            }
        }

        // Names are deduplicated ignoring case, keeping the client that was seen first.
        foreach (var (name, client) in names.DistinctBy(x => x.Name.ToLowerInvariant()))
            if (IsMatch(downloadRx, name) || IsMatch(repackRx, name))
                found.Add(new CrackEvidence { Kind = "torrent", Label = $"Torrent « {name} » ({client})" });
    }

    public static string? TorrentName(byte[] torrent)
    {
        // Un .torrent est du bencodage : "4:name" suivi d'un nombre et d'un ':'.
        var m = Regex.Match(System.Text.Encoding.Latin1.GetString(torrent), @"4:name(\d{1,4}):");
        if (!m.Success) return null;
        // The length has 1 to 4 digits, so it is at most 9999 and int.Parse cannot overflow.
        var len = int.Parse(m.Groups[1].Value);
        var start = m.Index + m.Length;
        // For example, "4:name5:hello" gives len 5, and the next 5 bytes are decoded as "hello". A
        // zero length or a name running past the bytes read yields null.
        return len <= 0 || start + len > torrent.Length ? null : System.Text.Encoding.UTF8.GetString(torrent, start, len);
    }

    // ----- Historique des navigateurs --------------------------------------

    private static void BrowserHistories(CrackSignatures sig, List<CrackEvidence> found, CancellationToken ct)
    {
        // Without sites the alternation would be an empty group that matches everywhere, so the
        // pass ends early.
        if (sig.CrackSites.Count == 0) return;
        // `.` veut dire « n'importe quel caractère » dans une regex : on l'échappe,
        // sinon « skidrowreloaded.com » matcherait « skidrowreloadedXcom ».
        var rx = new Regex(@"(?<![a-z0-9.-])(?:www\.)?(" + string.Join("|", sig.CrackSites.Select(SitePattern)) + @")(?![a-z0-9-])",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        var sw = Stopwatch.StartNew();
        // SearchFile returns a set per file, so n counts the history files containing the site for
        // that browser, not the number of visits.
        var hitCount = new Dictionary<(string site, string browser), int>();

        foreach (var (file, browser) in HistoryFiles())
        {
            // Checked between files; SearchFile also checks the same stopwatch between chunks, so
            // one large file cannot exceed the budget by much.
            if (sw.Elapsed > HistoryBudget) break;
            ct.ThrowIfCancellationRequested();
            foreach (var site in SearchFile(file, rx, sw))
                hitCount[(site, browser)] = hitCount.GetValueOrDefault((site, browser)) + 1;
        }

        // On n'écrit jamais d'URL de l'utilisateur dans un rapport, seulement le site.
        foreach (var ((site, browser), n) in hitCount.OrderByDescending(h => h.Value).Take(15))
            found.Add(new CrackEvidence { Kind = "browser", Label = $"Site de cracks visité : {site} ({browser}, {n} fois)" });
    }

    /// <summary>
    /// Modèle d'un site, qui peut se terminer par « . » pour matcher un TLD quelconque
    /// (skidrowgames.) . « . » seul dans une regex veut dire « n'importe quel
    /// caractère » : « skidrowgamesXcom » matcherait sinon.
    /// </summary>
    public static string SitePattern(string site) =>
        site.EndsWith('.') ? Regex.Escape(site) + "[a-z]{2,10}" : Regex.Escape(site);

    /// <summary>
    /// Fichiers d'historique des navigateurs installés. Les moteurs Chromium sont
    /// presque identiques (SQLite), Firefox non.
    /// </summary>
    private static IEnumerable<(string File, string Browser)> HistoryFiles()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var chromium = new[]
        {
            (Path.Combine(local, @"Google\Chrome\User Data"), "Chrome"),
            (Path.Combine(local, @"Microsoft\Edge\User Data"), "Edge"),
            (Path.Combine(local, @"BraveSoftware\Brave-Browser\User Data"), "Brave"),
            (Path.Combine(local, @"Vivaldi\User Data"), "Vivaldi"),
            (Path.Combine(local, @"Chromium\User Data"), "Chromium"),
            (Path.Combine(roaming, @"Opera Software\Opera Stable"), "Opera"),
            (Path.Combine(roaming, @"Opera Software\Opera GX Stable"), "Opera GX"),
            (Path.Combine(local, @"Yandex\YandexBrowser\User Data"), "Yandex"),
        };
        // This iterator is lazy; an exception from EnumerateDirectories surfaces in the caller's
        // loop and ends the history pass through Scan's Safe.
        foreach (var (root, browser) in chromium)
        {
            if (!Directory.Exists(root)) continue;
            // La racine (Opera), « Default », « Profile 1 », « Profile 2 »... et les
            // profils latéraux (« _side_profiles », Edge).
            var dirs = new List<string> { root };
            dirs.AddRange(Directory.EnumerateDirectories(root).Where(d =>
                Path.GetFileName(d) == "Default"
                || Path.GetFileName(d).StartsWith("Profile ", StringComparison.Ordinal)
                || Path.GetFileName(d).StartsWith("_side_profiles", StringComparison.Ordinal)));
            // The SQLite journal and WAL files can hold recent entries not yet written to the main
            // database, so they are scanned as well.
            foreach (var d in dirs)
                foreach (var f in new[] { "History", "History-journal" })
                    if (File.Exists(Path.Combine(d, f))) yield return (Path.Combine(d, f), browser);
        }
        var ff = Path.Combine(roaming, @"Mozilla\Firefox\Profiles");
        if (Directory.Exists(ff))
            foreach (var d in Directory.EnumerateDirectories(ff))
                foreach (var f in new[] { "places.sqlite", "places.sqlite-wal" })
                    if (File.Exists(Path.Combine(d, f))) yield return (Path.Combine(d, f), "Firefox");
    }

    /// <summary>
    /// Cherche les sites dans un fichier d'historique.
    ///
    /// L'historique de Chrome fait des centaines de Mo. Charger tout en mémoire ferait
    /// grimper des centaines de Mo à chaque collecte. On lit donc par fragments de 4 Mo
    /// avec 128 caractères de recouvrement pour ne rater aucun site coupé à la frontière.
    /// </summary>
    private static HashSet<string> SearchFile(string file, Regex rx, Stopwatch sw)
    {
        var hits = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            // Sharing ReadWrite and Delete allows opening the database while the browser holds it
            // open.
            using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 65536);
            var buf = new byte[4 << 20];
            var carry = "";
            long read = 0;
            int n;
            // The loop stops at the byte cap, when the shared budget is spent, or at end of file.
            while (read < MaxHistoryBytes && sw.Elapsed < HistoryBudget && (n = fs.Read(buf, 0, buf.Length)) > 0)
            {
                read += n;
                // Latin-1 maps every byte to a char, so binary SQLite pages decode without errors
                // and ASCII host names stay intact.
                var window = carry + System.Text.Encoding.Latin1.GetString(buf, 0, n);
                foreach (Match m in rx.Matches(window))
                    hits.Add(m.Groups[1].Value.ToLowerInvariant());
                // The last 128 chars are carried into the next window. A site already found in the
                // overlap is found again, but the HashSet absorbs the duplicate.
                carry = window.Length > 128 ? window[^128..] : window;
            }
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
        // An I/O or access error keeps the sites found before it, so partial results are returned.
        return hits;
    }

    // ----- Outils -----------------------------------------------------------

    private static List<Regex> Compile(IEnumerable<string> patterns, RegexOptions options = RegexOptions.None)
    {
        var list = new List<Regex>();
        foreach (var p in patterns)
        {
            // Invalid patterns are dropped one by one, so a single bad signature does not disable
            // the others.
            try { list.Add(new Regex(p, options | RegexOptions.CultureInvariant, RegexTimeout)); }
            catch (ArgumentException) { }
        }
        return list;
    }

    private static bool IsMatch(List<Regex> rx, string text)
    {
        // Null or empty text never matches, which lets callers pass optional fields directly.
        if (string.IsNullOrEmpty(text)) return false;
        foreach (var r in rx)
            try { if (r.IsMatch(text)) return true; }
            catch (RegexMatchTimeoutException) { }
        return false;
    }

    /// <summary>Dossier d'installation de Steam, lu côté HKCU.</summary>
    public static string? SteamPath()
        => Reg.Str(RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamPath", RegistryView.Registry64)?.Replace('/', '\\');

    private static IEnumerable<string> SteamLibraries()
    {
        var steam = SteamPath();
        // No Steam path means no libraries at all, not even a default.
        if (string.IsNullOrEmpty(steam)) yield break;
        var libs = new List<string> { steam };
        var vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        try
        {
            if (File.Exists(vdf))
                libs.AddRange(Regex.Matches(File.ReadAllText(vdf), @"""path""\s+""([^""]+)""")
                    .Select(m => m.Groups[1].Value.Replace(@"\\", @"\")));
        }
        catch { }
        // The Steam root is listed first. Paths are deduplicated ignoring case, and each is given
        // exactly one trailing backslash for later prefix checks.
        foreach (var l in libs.Distinct(StringComparer.OrdinalIgnoreCase))
            yield return l.TrimEnd('\\') + '\\';
    }

    /// <summary>
    /// Développe un motif SIGNÉ aux chemins variables (navigateurs, versions de
    /// .NET, JetBrains Toolbox, langues Windows).
    ///
    /// Le motif est découpé terme à terme pour éviter l'explosion combinatoire des
    /// jokers imbriqués ; seuls les termes contenant un « * » deviennent un joker.
    /// </summary>
    public static IEnumerable<string> Glob(string pattern)
    {
        // For example, "C:\Program Files\JetBrains\*\bin\*.vmoptions" is resolved segment by
        // segment: plain segments must exist, wildcard segments enumerate, and only the last
        // segment matches files.
        var terms = pattern.Split('\\');
        var results = new List<string> { terms[0] + @"\" }; // lecteur ou %VAR% déjà développé
        for (int i = 1; i < terms.Length && results.Count > 0; i++)
        {
            var last = i == terms.Length - 1;
            var next = new List<string>();
            foreach (var root in results)
                try
                {
                    if (!terms[i].Contains('*'))
                    {
                        var p = Path.Combine(root, terms[i]);
                        if (last ? File.Exists(p) : Directory.Exists(p)) next.Add(p);
                    }
                    else if (Directory.Exists(root))
                        next.AddRange((last
                            ? Directory.EnumerateFiles(root, terms[i])
                            : Directory.EnumerateDirectories(root, terms[i])).Take(200));
                }
                catch { }
            // At most 200 paths survive each step, and an empty list ends the loop early; any
            // enumeration error drops only that branch.
            results = next.Take(200).ToList();
        }
        return results;
    }

    private static byte[]? ReadPrefix(string path, int max)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // Buffer size is the smaller of max and the file length, so short files are read whole
            // and long ones are truncated.
            var buf = new byte[(int)Math.Min(max, fs.Length)];
            int read = 0, n;
            while (read < buf.Length && (n = fs.Read(buf, read, buf.Length - read)) > 0) read += n;
            return buf;
        }
        catch { return null; }
    }

    private static string? ReadSmallText(string path, int max)
    {
        var bytes = ReadPrefix(path, max);
        // Bytes are decoded as UTF-8 without a check; invalid sequences become replacement
        // characters instead of failing.
        return bytes == null ? null : System.Text.Encoding.UTF8.GetString(bytes);
    }

    private static string? Expand(string path)
    {
        // Placeholders are replaced in turn. "{Public}" falls back to the default public folder
        // path when the PUBLIC variable is unset.
        var p = path
            .Replace("{AppData}", Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData))
            .Replace("{LocalAppData}", Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData))
            .Replace("{ProgramData}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))
            .Replace("{Public}", Environment.GetEnvironmentVariable("PUBLIC") ?? @"C:\Users\Public")
            .Replace("{Documents}", Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))
            .Replace("{Windows}", Environment.GetFolderPath(Environment.SpecialFolder.Windows))
            .Replace("{ProgramFiles}", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
            .Replace("{ProgramFilesX86}", Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86));
        // An unknown placeholder leaves a '{' behind, so the signature is dropped instead of being
        // probed as a literal path.
        return p.Contains('{') ? null : p;
    }

    private static string? KnownFolder(string guid)
    {
        // A malformed GUID or any interop error returns null, like a non-zero HRESULT.
        try { var id = new Guid(guid); return SHGetKnownFolderPath(ref id, 0, IntPtr.Zero, out var p) == 0 ? p : null; }
        catch { return null; }
    }
}
