/*
 * Scan looks for what a program leaves behind after its own uninstaller has run. It first builds
 * name tokens from the product name and drops any token that another still-installed program also
 * matches. It then discards the declared install folder if that folder is protected or shared.
 * Next it walks common folder roots, shortcut folders, the uninstall key, vendor registry keys,
 * Run values, COM servers, services and scheduled task files, adding each hit to a single results
 * list. The local helpers read that list to skip duplicates and nested paths. Name matching
 * everywhere goes through Same, which compares names whole after removing whitespace, hyphens,
 * underscores and dots.
 */
using System.IO;
using System.IO.Enumeration;
using System.Text.RegularExpressions;
using RallaTia.Collectors;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;
using Microsoft.Win32;

namespace RallaTia.Uninstaller;

/// <summary>
/// Cherche ce qu'un programme laisse derrière lui une fois sa propre désinstallation
/// terminée : dossiers, fichiers, entrées de registre, services, tâches planifiées.
/// </summary>
/// <remarks>
/// Tout se joue sur le nom du programme. Les désinstalleurs oublient presque toujours
/// ces traces, d'où l'intérêt de l'outil.
/// </remarks>
public static class LeftoverScanner
{
    /// <summary>
    /// Resolved once and used as a plain prefix, both to protect folders and to skip services whose
    /// image lives under the Windows folder.
    /// </summary>
    private static readonly string Windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);

    /// <summary>Noms trop génériques pour qu'on les reconnaisse comme étant « le » programme.</summary>
    private static readonly string[] GenericNames =
    [
        "microsoft", "windows", "common files", "intel", "nvidia", "nvidia corporation", "amd",
        "advanced micro devices", "google", "mozilla", "apple", "realtek", "dell", "hp",
        "lenovo", "asus", "acer", "msi", "packages", "temp", "programs", "software", "app",
        "apps", "data", "update", "updater", "setup", "install", "installer", "uninstall",
        "tools", "games", "steam", "classes", "policies", "wow6432node", "clients", "system",
        "user", "users",
    ];

    /// <summary>Liste ce qui reste du programme, le plus probable d'abord.</summary>
    public static List<Leftover> Scan(InstalledProgram program,
                                      IReadOnlyList<InstalledProgram> stillInstalled,
                                      CancellationToken ct = default)
    {
        // Shared by the local functions AddFolder, AddShortcuts and AddKey, which both append to
        // it and consult it to avoid adding the same path or a nested path twice.
        var results = new List<Leftover>();

        // Null when the publisher is blank, shorter than four characters after cleaning, or
        // generic; every publisher branch below is then skipped.
        var publisher = CleanPublisher(program.Publisher);

        // Les tokens qui ne servent chez aucun AUTRE programme encore installé. Si l'éditeur
        // nous en reste un, ses dossiers restent sous le même éditeur : il ne faut pas les
        // emporter avec le nôtre.
        var others = stillInstalled.Where(p => p.RegistryKey != program.RegistryKey).ToList();
        // True when there is no usable publisher, so the vendor folder or key itself is only
        // offered as a Medium leftover when a real publisher name is shared by no other installed
        // program.
        var publisherStillUsed = publisher is null
                                    || others.Any(p => CleanPublisher(p.Publisher) == publisher);
        // Every name token and cleaned publisher of the other programs; the empty string that
        // stands in for a null publisher is filtered out.
        var otherNames = others.SelectMany(o => Names(o.Name).Append(CleanPublisher(o.Publisher) ?? ""))
                               .Where(n => n.Length > 0).ToList();

        // Example: if "DMD-Pack5 Viewer" is still installed, its tokens include "DMD-Pack5", so
        // only "DMD-Pack5 Real Time Logging" and "DMD-Pack5 Real" survive for our program. If
        // every token is shared, the list is empty, Matches is always false, and only
        // install-folder and uninstall-key checks can still find anything.
        var productTokens = Names(program.Name)
            .Where(t => !otherNames.Any(o => Same(o, t)))
            .ToList();

        // Les autres programmes encore installés DANS ce même dossier. Le dossier ne
        // nous appartient pas alors, même bien nommé.
        var installDir = NormalizeDir(program.InstallLocation);
        // Clearing installDir here also disables the later Run, COM, service and task checks that
        // compare an executable path against this folder.
        if (installDir is not null
            && (IsProtectedFolder(installDir)
                || stillInstalled.Any(p => p.RegistryKey != program.RegistryKey
                                           && NormalizeDir(p.InstallLocation) is { } d
                                           && (d.Equals(installDir, StringComparison.OrdinalIgnoreCase)
                                               || d.StartsWith(installDir + "\\", StringComparison.OrdinalIgnoreCase)))))
            installDir = null;

        // 1) Le dossier d'installation déclaré.
        if (installDir is not null)
            AddFolder(installDir, Confidence.High, "Dossier d'installation");

        // 2) Les dossiers des emplacements courants, puis un niveau plus bas si le nom
        //    de l'éditeur s'y trouve.
        var roots = new List<string>
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                         @"Microsoft\Windows\Start Menu\Programs"),
        };
        // Only the profile path of each tuple is used.
        foreach (var (profile, _) in SoftwareCollector.UserProfiles())
        {
            // Each profile contributes five roots, scanned one level deep like the machine-wide
            // roots.
            roots.Add(Path.Combine(profile, @"AppData\Roaming"));
            roots.Add(Path.Combine(profile, @"AppData\Local"));
            roots.Add(Path.Combine(profile, @"AppData\LocalLow"));
            roots.Add(Path.Combine(profile, @"AppData\Local\Programs"));
            roots.Add(Path.Combine(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs"));
        }

        // Missing roots are dropped, and case-insensitive Distinct removes roots that resolve to
        // the same path, such as the two Program Files folders on some systems.
        foreach (var root in roots.Where(Directory.Exists).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Checked once per root, before listing its subfolders.
            ct.ThrowIfCancellationRequested();
            IEnumerable<string> dirs;
            // A root that cannot be listed is skipped rather than aborting the whole scan.
            try { dirs = Directory.GetDirectories(root); }
            catch { continue; }

            foreach (var dir in dirs)
            {
                var name = Path.GetFileName(dir);
                // The folder name must equal a token after squashing; a folder that merely
                // contains the name does not match.
                if (Matches(name, productTokens))
                    AddFolder(dir, Confidence.High, "Porte le nom du programme");
                else if (publisher is not null && Same(name, publisher))
                {
                    // Dossier de l'éditeur : le nôtre s'y trouve parfois.
                    string[] sub;
                    // An unreadable vendor folder is treated as having no subfolders, but it can
                    // still be offered itself below.
                    try { sub = Directory.GetDirectories(dir); } catch { sub = []; }
                    foreach (var s in sub.Where(s => Matches(Path.GetFileName(s), productTokens)))
                        AddFolder(s, Confidence.High, "Dossier de l'éditeur, au nom du programme");

                    // Et le dossier de l'éditeur lui-même, quand on est sûr qu'il ne
                    // reste aucun autre de ses programmes.
                    if (!publisherStillUsed)
                        AddFolder(dir, Confidence.Medium, "Dossier de l'éditeur (aucun autre de ses programmes installé)");
                }
            }
        }

        // 3) Raccourcis du menu Démarrage et du Bureau.
        foreach (var (profile, _) in SoftwareCollector.UserProfiles())
        {
            // Only the top level of each folder is read for .lnk files; Start Menu subfolders
            // named after the program were already caught as folders in step 2.
            foreach (var dir in new[]
            {
                Path.Combine(profile, @"Desktop"),
                Path.Combine(profile, @"AppData\Roaming\Microsoft\Windows\Start Menu\Programs"),
            })
                AddShortcuts(dir);
        }
        // The machine-wide desktop and Start Menu are checked the same way as the per-user ones.
        AddShortcuts(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory));
        AddShortcuts(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                  @"Microsoft\Windows\Start Menu\Programs"));

        // 4) La clé de désinstallation elle-même, si elle a survécu au désinstalleur.
        var (rootHive, rootKeyPath) = SplitRegistryPath(program.RegistryKey);
        // AddKey does nothing if the key is already gone, so this only reports an uninstall entry
        // that the uninstaller left behind.
        AddKey(rootHive, rootKeyPath, Confidence.High, "Entrée de désinstallation restante");

        // 5) Les autres clés ciblant la même application.
        var publisherBases = new List<(RegistryHive Hive, string Path)>
        {
            (RegistryHive.LocalMachine, @"SOFTWARE"),
            (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node"),
        };
        // Only the user hives currently loaded under HKEY_USERS are searched, each in its native
        // and WOW6432Node branch.
        foreach (var sid in Reg.LoadedUserSids())
        {
            publisherBases.Add((RegistryHive.Users, sid + @"\Software"));
            publisherBases.Add((RegistryHive.Users, sid + @"\Software\WOW6432Node"));
        }
        foreach (var (hive, basePath) in publisherBases)
        {
            // The 64-bit view is requested explicitly, and the 32-bit branch is reached through
            // the WOW6432Node base paths listed above.
            foreach (var vendor in Reg.SubKeys(hive, basePath, RegistryView.Registry64))
            {
                // Vendor-level keys follow the same three cases as folders: a key named after the
                // program, a program-named key under the publisher's key, or the publisher's key
                // itself when it is unused.
                if (Matches(vendor, productTokens))
                    AddKey(hive, basePath + @"\" + vendor, Confidence.High, "Clé au nom du programme");
                else if (publisher is not null && Same(vendor, publisher))
                {
                    // AddKey only skips keys whose ancestor is already listed and never removes
                    // descendants. A program key found here and its vendor key added just after
                    // can therefore both appear.
                    foreach (var sub in Reg.SubKeys(hive, basePath + @"\" + vendor, RegistryView.Registry64)
                                            .Where(s => Matches(s, productTokens)))
                        AddKey(hive, basePath + @"\" + vendor + @"\" + sub,
                               Confidence.High, "Clé de l'éditeur, au nom du programme");
                    if (!publisherStillUsed)
                        AddKey(hive, basePath + @"\" + vendor,
                               Confidence.Medium, "Clé de l'éditeur (aucun autre de ses programmes installé)");
                }
            }
        }

        // 6) Le démarrage automatique.
        foreach (var (hive, path) in RunKeys())
        {
            // A value counts when its command's executable sits inside the install folder or when
            // its value name matches a token. It is reported as a High, preselected RegistryValue
            // that carries its value name.
            foreach (var kv in Reg.Values(hive, path, RegistryView.Registry64))
            {
                var exe = CommandLine.ExtractExecutable(kv.Value?.ToString());
                if ((installDir is not null && exe?.StartsWith(installDir + @"\", StringComparison.OrdinalIgnoreCase) == true)
                    || Matches(kv.Key, productTokens))
                    results.Add(new Leftover
                    {
                        Kind = LeftoverKind.RegistryValue,
                        Path = Reg.HivePrefix(hive) + @"\" + path,
                        ValueName = kv.Key,
                        Confidence = Confidence.High,
                        Reason = "Lancement au démarrage",
                        Selected = true,
                    });
            }
        }

        // 7) Serveurs COM enregistrés depuis le dossier.
        if (installDir is not null)
        {
            // Both CLSID roots are read through the 64-bit view. IsProtectedKey lets these keys
            // through because their paths contain "\classes\clsid\{".
            foreach (var root in new[] { @"SOFTWARE\Classes\CLSID", @"SOFTWARE\WOW6432Node\Classes\CLSID" })
                foreach (var clsid in Reg.SubKeys(RegistryHive.LocalMachine, root, RegistryView.Registry64))
                {
                    // Checked per CLSID because these roots usually hold a very large number of
                    // subkeys.
                    ct.ThrowIfCancellationRequested();
                    // The InprocServer32 default value is tried first, and LocalServer32 only when
                    // that lookup returns null.
                    var server = Reg.Str(RegistryHive.LocalMachine, root + @"\" + clsid + @"\InprocServer32", "",
                                  RegistryView.Registry64)
                              ?? Reg.Str(RegistryHive.LocalMachine, root + @"\" + clsid + @"\LocalServer32", "",
                                  RegistryView.Registry64);
                    // The key is flagged only when the server executable lies inside the install
                    // folder; CLSID names are never matched against tokens.
                    var dll = CommandLine.ExtractExecutable(server);
                    if (dll?.StartsWith(installDir + @"\", StringComparison.OrdinalIgnoreCase) == true)
                        AddKey(RegistryHive.LocalMachine, root + @"\" + clsid, Confidence.High,
                               "Composant COM du programme");
                }
        }

        // 8) Services Windows.
        foreach (var svc in Reg.SubKeys(RegistryHive.LocalMachine,
                                        @"SYSTEM\CurrentControlSet\Services", RegistryView.Registry64))
        {
            // The executable is extracted from ImagePath so that arguments and quotes do not break
            // the prefix tests below.
            var image = CommandLine.ExtractExecutable(
                Reg.Str(RegistryHive.LocalMachine,
                        @"SYSTEM\CurrentControlSet\Services\" + svc, "ImagePath", RegistryView.Registry64));
            // Services without an image are skipped. Services under the Windows folder are also
            // skipped, except when their image is also under the install folder.
            if (image is null || (image.StartsWith(Windows, StringComparison.OrdinalIgnoreCase)
                                  && (installDir is null
                                      || !image.StartsWith(installDir, StringComparison.OrdinalIgnoreCase))))
                continue;
            // Services found through the folder are High and preselected. Services matched only by
            // name are Medium and left unselected. Path holds just the service key name.
            var fromFolder = installDir is not null && image.StartsWith(installDir + @"\", StringComparison.OrdinalIgnoreCase);
            if (fromFolder || Matches(svc, productTokens))
                results.Add(new Leftover
                {
                    Kind = LeftoverKind.Service,
                    Path = svc,
                    Confidence = fromFolder ? Confidence.High : Confidence.Medium,
                    Reason = fromFolder ? "Service installé par le programme" : "Service au nom du programme",
                    Selected = fromFolder,
                });
        }

        // 9) Tâches planifiées, dont l'XML garde la commande : c'est le seul moyen fiable.
        var tasksRoot = Path.Combine(Windows, "System32", "Tasks");
        // Any failure while walking the task folder, including a missing or unreadable folder,
        // ends step 9 and keeps the results gathered so far.
        try
        {
            // Recursion covers task subfolders, and IgnoreInaccessible skips folders that cannot
            // be opened instead of throwing.
            foreach (var file in Directory.EnumerateFiles(tasksRoot, "*", new EnumerationOptions
                     {
                         RecurseSubdirectories = true,
                         IgnoreInaccessible = true,
                     }))
            {
                // Task path relative to the Tasks folder, keeping its leading backslash. For
                // example, "…\System32\Tasks\Vendor\Update" gives "\Vendor\Update", which is what
                // the "\Microsoft\" test below relies on.
                var rel = file[tasksRoot.Length..];
                if (rel.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase))
                    continue; // Ce sont celles de Windows lui-même.
                // Stays null when the file is not readable XML, so only the task name can still
                // match.
                string? command = null;
                try
                {
                    var doc = System.Xml.Linq.XDocument.Load(file);
                    // Matching on LocalName ignores the task XML namespace. Only the first Command
                    // element is read, so a task's later actions are not examined.
                    command = doc.Descendants().FirstOrDefault(e => e.Name.LocalName == "Command")?.Value;
                }
                catch { /* Fichier illisible ou format d'avant XP. */ }
                // Example: the task is High and preselected when its first command is
                // "C:\Apps\Foo\foo.exe" and installDir is "C:\Apps\Foo".
                var exe = CommandLine.ExtractExecutable(command);
                var fromFolder = installDir is not null && exe?.StartsWith(installDir + @"\", StringComparison.OrdinalIgnoreCase) == true;
                // Only the task's leaf name is matched against tokens, not its folder path.
                if (fromFolder || Matches(Path.GetFileName(rel), productTokens))
                    results.Add(new Leftover
                    {
                        Kind = LeftoverKind.ScheduledTask,
                        Path = rel,
                        Confidence = fromFolder ? Confidence.High : Confidence.Medium,
                        Reason = "Tâche planifiée du programme",
                        Selected = fromFolder,
                    });
            }
        }
        catch { /* Dossier des tâches illisible. */ }

        // Sorted by the numeric order of the Confidence and Kind enums, then by path, so the enum
        // declarations decide which items come first.
        return results.OrderBy(r => r.Confidence).ThenBy(r => r.Kind).ThenBy(r => r.Path).ToList();

        // Keeps at most one entry per folder tree: the broadest folder wins, and folders that hold
        // another installed program are never added.
        void AddFolder(string path, Confidence c, string reason)
        {
            // Trailing backslashes are trimmed so that the Equals and "path\" prefix comparisons
            // below line up with stored paths.
            path = path.TrimEnd('\\');
            if (!Directory.Exists(path) || IsProtectedFolder(path))
                return;
            // The folder is skipped if it, or one of its ancestors, is already listed.
            if (results.Any(r => r.Kind == LeftoverKind.Folder
                                 && (path.StartsWith(r.Path + @"\", StringComparison.OrdinalIgnoreCase)
                                     || path.Equals(r.Path, StringComparison.OrdinalIgnoreCase))))
                return;
            // Un dossier est partagé? S'il abrite encore un autre programme, on ne le prend pas.
            if (stillInstalled.Any(p => p.RegistryKey != program.RegistryKey
                                        && NormalizeDir(p.InstallLocation) is { } d
                                        && (d.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase)
                                            || d.Equals(path, StringComparison.OrdinalIgnoreCase))))
                return;
            // When a parent folder is added, any of its subfolders already listed are removed, so
            // one entry covers the whole tree.
            results.RemoveAll(r => r.Kind == LeftoverKind.Folder
                                   && r.Path.StartsWith(path + @"\", StringComparison.OrdinalIgnoreCase));
            // Preselected only when the confidence is High. The size is computed through
            // FilesCollector.DirSize with the cancellation token and a three-second TimeSpan.
            results.Add(new Leftover
            {
                Kind = LeftoverKind.Folder,
                Path = path,
                Confidence = c,
                Reason = reason,
                SizeBytes = FilesCollector.DirSize(path, ct, TimeSpan.FromSeconds(3)),
                Selected = c == Confidence.High,
            });
        }

        // Unlike AddFolder and AddKey, this adds a File entry for every matching link without
        // checking for duplicates.
        void AddShortcuts(string dir)
        {
            // Folders that do not exist, such as a profile without a Desktop, are ignored quietly.
            if (!Directory.Exists(dir))
                return;
            IEnumerable<string> links;
            // A folder whose link listing fails is skipped entirely.
            try { links = Directory.GetFiles(dir, "*.lnk"); }
            catch { return; }
            foreach (var lnk in links)
            {
                // The link's name without .lnk is compared, so "DMD-Pack5.lnk" matches the token
                // "DMD-Pack5".
                var name = Path.GetFileNameWithoutExtension(lnk);
                if (Matches(name, productTokens))
                    results.Add(new Leftover
                    {
                        Kind = LeftoverKind.File,
                        Path = lnk,
                        Confidence = Confidence.High,
                        Reason = "Raccourci du programme",
                        Selected = true,
                        SizeBytes = new FileInfo(lnk).Length,
                    });
            }
        }

        // Keys are checked in this order: protection first, then existence, then whether they are
        // already covered by a listed key. Stored paths carry the hive prefix, so identical
        // subpaths under different hives stay distinct.
        void AddKey(RegistryHive hive, string sub, Confidence c, string reason)
        {
            // Tested on the path inside the hive, before any registry access.
            if (IsProtectedKey(sub))
                return;
            if (!Reg.KeyExists(hive, sub, RegistryView.Registry64))
                return;
            // The prefixed form is what is stored in Path and used for the ancestor comparison.
            var full = Reg.HivePrefix(hive) + @"\" + sub;
            if (results.Any(r => r.Kind == LeftoverKind.RegistryKey
                                 && (full.StartsWith(r.Path + @"\", StringComparison.OrdinalIgnoreCase)
                                     || full.Equals(r.Path, StringComparison.OrdinalIgnoreCase))))
                return;
            // Like folders, keys are preselected only at High confidence.
            results.Add(new Leftover
            {
                Kind = LeftoverKind.RegistryKey,
                Path = full,
                Confidence = c,
                Reason = reason,
                Selected = c == Confidence.High,
            });
        }
    }

    // -------------------------------------------------------------- noms d'un programme

    /// <summary>
    /// Les morceaux du nom sûrs d'appartenir au programme :
    /// « DMD-Pack5 Real Time Logging 5.6.1 (x64) » donne « DMD-Pack5 Real Time Logging »,
    /// « DMD-Pack5 Real », « DMD-Pack5 ».
    /// </summary>
    public static IEnumerable<string> Names(string productName)
    {
        // Les indications entre parenthèses ou crochets, les versions et les architectures
        // ne font pas partie du nom d'installation.
        var name = Regex.Replace(productName, @"\(.*?\)|\[.*?\]", " ");
        // Removes architecture tags, then versions such as 5.6.1, v2 or "version 3"; the tags come
        // first so that 64-bit goes whole. Digits inside a word, such as Pack5, stay.
        name = Regex.Replace(name, @"\b(x64|x86|64-?bit|32-?bit|amd64)\b|\b(v(ersion)?\s*)?\d+([.,]\d+)*\b",
                             " ", RegexOptions.IgnoreCase);
        // Collapses the spaces left by the removals and trims separators left at the ends. For
        // example, "DMD-Pack5 Real Time Logging 5.6.1 (x64)" becomes "DMD-Pack5 Real Time
        // Logging".
        name = Regex.Replace(name, @"\s+", " ").Trim(' ', '-', '_', '.');

        // Case-insensitive, so when the first two words already make up the whole name they
        // collapse into one entry.
        var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The whole cleaned name needs at least four characters.
        if (name.Length >= 4)
            set.Add(name);
        // An empty or fully stripped name yields no words and so no tokens at all.
        var split = name.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The two-word token must be at least six characters including the space. For example, "HP
        // Smart" passes with eight.
        if (split.Length >= 2 && (split[0] + " " + split[1]).Length >= 6)
            set.Add(split[0] + " " + split[1]);
        // A lone first word needs five or more characters and must not be generic. "Google Chrome"
        // therefore yields only "Google Chrome", because "google" is generic.
        if (split.Length >= 1 && split[0].Length >= 5 && !GenericNames.Contains(split[0].ToLowerInvariant()))
            set.Add(split[0]);
        // A final pass drops any generic entry, including a whole name such as "Steam".
        return set.Where(s => !GenericNames.Contains(s.ToLowerInvariant()));
    }

    /// <summary>
    /// Un nom du dossier ou de la clé correspond-il au programme? On exige une égalité
    /// après mise à plat des séparateurs, jamais une simple inclusion : « hp » ou « intel »
    /// se déclencheraient dans trop de noms.
    /// </summary>
    private static bool Matches(string candidate, IEnumerable<string> tokens)
        => tokens.Any(t => Same(candidate, t));

    /// <summary>
    /// Both names are squashed and compared case-insensitively, and the squashed form must be at
    /// least four characters. "Real-Time_Logger" equals "realtime logger", but "ABC" never matches
    /// anything.
    /// </summary>
    private static bool Same(string a, string b)
        => Squash(a).Equals(Squash(b), StringComparison.OrdinalIgnoreCase)
           && Squash(a).Length >= 4;

    /// <summary>
    /// Removes whitespace, hyphens, underscores and dots, so those separators never prevent a
    /// match.
    /// </summary>
    private static string Squash(string s)
        => Regex.Replace(s, @"[\s\-_.]", "");

    /// <summary>Enlève la forme juridique de l'éditeur pour ne garder que son nom usuel.</summary>
    public static string? CleanPublisher(string? publisher)
    {
        // Blank publishers give null, which callers treat as no publisher.
        if (string.IsNullOrWhiteSpace(publisher))
            return null;
        // Each legal-form word is removed together with any comma and spaces before it and a
        // trailing dot. "Example Labs GmbH" gives "Example Labs", and "Foo Software" shrinks to
        // "Foo".
        var name = Regex.Replace(publisher,
            @",?\s*\b(inc|ltd|llc|gmbh|corp|corporation|co|s\.?r\.?o|s\.?a\.?s?|limited|ag|bv|oy|ab|pty|software|technologies|technology)\b\.?",
            "", RegexOptions.IgnoreCase).Trim(' ', ',', '.');
        // Results shorter than four characters or generic are rejected. "Foo" and "NVIDIA
        // Corporation", which reduces to the generic "nvidia", both give null.
        return name.Length >= 4 && !GenericNames.Contains(name.ToLowerInvariant()) ? name : null;
    }

    /// <summary>
    /// Turns a registry InstallLocation into a comparable path. It trims surrounding quotes and
    /// spaces, expands environment variables, makes the path absolute and drops trailing
    /// backslashes.
    /// </summary>
    private static string? NormalizeDir(string? dir)
    {
        if (string.IsNullOrWhiteSpace(dir))
            return null;
        try
        {
            return Path.GetFullPath(Environment.ExpandEnvironmentVariables(dir.Trim('"', ' '))).TrimEnd('\\');
        }
        catch
        {
            // A path that GetFullPath cannot parse counts as no folder, so it is never scanned or
            // compared.
            return null;
        }
    }

    // --------------------------------------------------------- ce qui est protégé

    /// <summary>Jamais: racine de lecteur, Windows, Program Files, profils utilisateurs.</summary>
    public static bool IsProtectedFolder(string path)
    {
        // A drive root such as "C:\" trims to "C:", which the length test below catches.
        var full = path.TrimEnd('\\');
        // Three characters or fewer covers drive roots, with or without the backslash.
        if (full.Length <= 3)
            return true;
        // Prefix test: the Windows folder and everything inside it are protected.
        if (full.StartsWith(Windows, StringComparison.OrdinalIgnoreCase))
            return true;
        // These machine roots are protected only by exact match, so their subfolders, such as a
        // program folder under Program Files, can still be collected. The last entry is the parent
        // of the current user's profile.
        if (new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFilesX86),
            Path.GetDirectoryName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)) ?? @"C:\Users",
        }.Any(r => full.Equals(r, StringComparison.OrdinalIgnoreCase)))
            return true;
        // Each profile, its standard top-level folders and everything under the Microsoft folders
        // in Local and Roaming are protected.
        foreach (var (profile, _) in SoftwareCollector.UserProfiles())
        {
            // The profile folder itself can never be offered.
            if (full.Equals(profile, StringComparison.OrdinalIgnoreCase))
                return true;
            // These profile folders are protected only by exact match; their subfolders can still
            // be collected.
            if (new[] { "AppData", @"AppData\Local", @"AppData\Roaming", @"AppData\LocalLow",
                        @"AppData\Local\Programs", @"AppData\Local\Temp",
                        "Desktop", "Documents", "Downloads", "Pictures", "Videos", "Music", "OneDrive" }
                .Any(f => full.Equals(Path.Combine(profile, f), StringComparison.OrdinalIgnoreCase)))
                return true;
            // Les dossiers Microsoft à la racine de AppData ne sont jamais à nous.
            if (full.StartsWith(Path.Combine(profile, @"AppData\Local\Microsoft"), StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(Path.Combine(profile, @"AppData\Roaming\Microsoft"), StringComparison.OrdinalIgnoreCase))
                return true;
        }
        // Un dossier nommé d'un mot trop générique ne peut pas être « le » programme.
        var leaf = Path.GetFileName(full).ToLowerInvariant();
        // The leaf-name check applies anywhere, so a folder named "Tools" or "Setup" is refused
        // whatever its location.
        if (GenericNames.Contains(leaf)
            || leaf is "windows defender" or "microsoft office" or "windows nt" or "windowsapps" or "dotnet"
                             or "internet explorer" or "microsoft visual studio")
            return true;
        // Reached only when none of the rules above applied.
        return false;
    }

    /// <summary>Jamais : hives entières, Classes, strates Microsoft, shell.</summary>
    private static bool IsProtectedKey(string sub)
    {
        // Receives the path inside the hive, without the HKLM or HKU prefix; for HKEY_USERS paths
        // the first part is the user's SID.
        var s = sub.TrimEnd('\\');
        // Splitting on backslashes gives the depth used by the single-part check below.
        var parts = s.Split('\\');
        // Pas moins de « Software\<editeur> » pour la machine.
        if (parts.Length < 2)
            return true;
        // Anything under SYSTEM is refused here; services are reported as Service items, not as
        // keys.
        if (parts[0].Equals("SYSTEM", StringComparison.OrdinalIgnoreCase))
            return true;
        // Lower-cased once so the container and pattern tests below are case-insensitive.
        var lower = s.ToLowerInvariant();
        // Keys that end in one of these container names are refused, whatever their depth.
        foreach (var container in new[] { @"\microsoft", @"\classes", @"\policies", @"\clients",
                                      @"\registeredapplications", @"\wow6432node" })
            if (lower.EndsWith(container) || lower.EndsWith(container + @"\"))
                return true;
        // Keys under Software\Microsoft, Classes or Policies, natively or under WOW6432Node, are
        // refused. Uninstall entries and CLSID keys are the two exceptions:
        // "SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\X" is allowed, and
        // "SOFTWARE\Microsoft\Office" is refused.
        if (Regex.IsMatch(lower, @"(^|\\)software\\(microsoft|classes|policies|wow6432node\\(microsoft|classes|policies))(\\|$)")
            && !lower.Contains(@"\currentversion\uninstall\")
            && !lower.Contains(@"\classes\clsid\{"))
            return true;
        // Reached only when no rule above refused the key.
        return false;
    }

    /// <summary>
    /// Lazily yields the machine Run keys for both views, then the Run key of each loaded user
    /// hive.
    /// </summary>
    private static IEnumerable<(RegistryHive Hive, string Path)> RunKeys()
    {
        // Read through the 64-bit view; the 32-bit Run key is reached through its WOW6432Node path
        // on the next line.
        yield return (RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run");
        yield return (RegistryHive.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run");
        // Only user hives currently loaded under HKEY_USERS are covered.
        foreach (var sid in Reg.LoadedUserSids())
            yield return (RegistryHive.Users, sid + @"\Software\Microsoft\Windows\CurrentVersion\Run");
    }

    /// <summary>Sépare « HKLM\SOFTWARE\X » en hive réelle et chemin interne.</summary>
    public static (RegistryHive Hive, string Path) SplitRegistryPath(string full)
    {
        // The hive is the text before the first backslash. "HKLM\SOFTWARE\X" gives LocalMachine
        // and "SOFTWARE\X".
        var i = full.IndexOf('\\');
        // The prefix is upper-cased first, so "hkcu" maps the same way as "HKCU".
        var hive = full[..i].ToUpperInvariant() switch
        {
            "HKLM" => RegistryHive.LocalMachine,
            "HKCU" => RegistryHive.CurrentUser,
            "HKU" => RegistryHive.Users,
            "HKCR" => RegistryHive.ClassesRoot,
            _ => RegistryHive.LocalMachine,
        };
        // The rest of the path after the first backslash is returned unchanged.
        return (hive, full[(i + 1)..]);
    }
}

/// <summary>
/// One finding from Scan. Path holds a folder, a file, a prefixed registry key, a service key name
/// or a task path relative to the Tasks folder, depending on Kind.
/// </summary>
public sealed class Leftover
{
    public LeftoverKind Kind { get; set; }
    public string Path { get; set; } = "";
    /// <summary>
    /// Set only for Run values, where Path names the key and this names the value inside it.
    /// </summary>
    public string? ValueName { get; set; }
    public string Reason { get; set; } = "";
    /// <summary>
    /// Filled for folders and shortcuts; other kinds keep zero.
    /// </summary>
    public long SizeBytes { get; set; }
    public Confidence Confidence { get; set; }
    /// <summary>
    /// Initial choice made by Scan: true for High folders and keys, links and Run values, and for
    /// services and tasks found through the install folder.
    /// </summary>
    public bool Selected { get; set; }
    /// <summary>
    /// Run values show as the key path, an arrow and the value name; every other kind shows only
    /// its path.
    /// </summary>
    public string Display => Kind == LeftoverKind.RegistryValue ? Path + " → " + ValueName : Path;
}
