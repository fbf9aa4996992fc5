/*
 * Applies a fixed set of system tweaks, each chosen by a string id, and keeps a JSON journal of
 * every application so that most of them can be reverted. ApplyAsync dispatches on the id. The
 * registry fixes go through SetDword, SetString or DisableStartup, and each of these captures the
 * prior value with Backup into the ChangeRecord before writing, then rewrites the journal.
 * UndoAsync walks those backups in reverse, restores or deletes each value, reapplies the saved
 * power plan and pushes the mouse settings live, then marks the record undone. Cleanup and
 * ClearPrintQueue delete files through DeleteContents and record only the freed bytes, so they
 * stay irreversible.
 */
using System.Runtime.InteropServices;
using RallaTia.Collectors;
using RallaTia.Core.Config;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;
using Microsoft.Win32;

namespace RallaTia.Fixes;

/// <summary>
/// One application of one fix, serialized as an entry of the journal list; Id is the key that
/// Journal matches to update an entry in place rather than append a duplicate.
/// </summary>
public sealed class ChangeRecord
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, so every record gets a fresh key.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime TimeUtc { get; set; } = DateTime.UtcNow;
    public string FixId { get; set; } = "";
    public string Description { get; set; } = "";
    public bool Reversible { get; set; }
    public bool Undone { get; set; }
    public bool NeedsReboot { get; set; }
    /// <summary>
    /// Backups in the order they were taken; UndoAsync replays them last to first.
    /// </summary>
    public List<RegistryBackup> Registry { get; set; } = [];
    /// <summary>
    /// Set only by fix.powerplan; UndoAsync restores the plan only when this parses as a GUID.
    /// </summary>
    public string? PreviousPowerPlan { get; set; }
    /// <summary>
    /// Filled only by fix.cleanup, from the byte total that Cleanup returns.
    /// </summary>
    public long FreedBytes { get; set; }
}

/// <summary>
/// Snapshot of one registry value before it was overwritten.
/// </summary>
public sealed class RegistryBackup
{
    /// <summary>
    /// Hive prefix, a backslash, then the subkey path; Split cuts it at the first backslash.
    /// </summary>
    public string Key { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// Null means the value did not exist, and undo then deletes it instead of writing it back;
    /// binary data is kept as a hex string.
    /// </summary>
    public string? Previous { get; set; }
    /// <summary>
    /// Name of the RegistryValueKind, recorded only when a previous value existed; UndoAsync treats
    /// "DWord" and "Binary" specially and writes anything else back as a string.
    /// </summary>
    public string? Kind { get; set; }
}

/// <summary>
/// Corrections sûres. Chaque action est journalisée et, si possible, annulable.
/// </summary>
public static class SafeFixes
{
    /// <summary>
    /// The eight ids that ApplyAsync's switch handles; any other id throws there.
    /// </summary>
    public static readonly string[] Known =
        ["fix.cleanup", "fix.powerplan", "fix.gamemode", "fix.hags", "fix.gamedvr", "fix.mouseaccel", "fix.printqueue", "fix.startup"];

    private static string JournalPath => Path.Combine(AppPaths.Data, "corrections.json");
    /// <summary>
    /// Every known fix except these two stores a backup or a power plan that undo can replay.
    /// </summary>
    public static bool IsReversible(string fixId) => fixId is not ("fix.cleanup" or "fix.printqueue");

    public static async Task<ChangeRecord> ApplyAsync(string fixId, CancellationToken ct,
        IEnumerable<StartupEntry>? startupToDisable = null)
    {
        // Reversible is decided from the id before any work, so a record that fails midway still
        // carries it.
        var rec = new ChangeRecord { FixId = fixId, Reversible = IsReversible(fixId) };
        switch (fixId)
        {
            case "fix.cleanup":
                rec.FreedBytes = await Cleanup(ct);
                rec.Description = "Nettoyage : " + Core.Analysis.Localized.FormatBytes(rec.FreedBytes, "fr") + " libérés";
                break;
            case "fix.powerplan":
                // The active plan's GUID is saved before switching, so undo can return to it.
                rec.PreviousPowerPlan = ThermalCollector.PowerPlan(ct).Guid;
                await ProcessRunner.RunAsync(ProcessRunner.Sys("powercfg.exe"), "/setactive 381b4222-f694-41f0-9685-ff5bb260df2e", TimeSpan.FromSeconds(15), ct);
                rec.Description = "Mode d'alimentation : Utilisation normale";
                break;
            case "fix.gamemode":
                SetDword(rec, RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled", 1);
                SetDword(rec, RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AllowAutoGameMode", 1);
                rec.Description = "Mode Jeu activé";
                break;
            case "fix.hags":
                SetDword(rec, RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2);
                rec.NeedsReboot = true;
                rec.Description = "Planification GPU matérielle activée (redémarrage nécessaire)";
                break;
            case "fix.gamedvr":
                SetDword(rec, RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled", 0);
                SetDword(rec, RegistryHive.CurrentUser, @"System\GameConfigStore", "GameDVR_Enabled", 0);
                rec.Description = "Enregistrement en arrière-plan désactivé";
                break;
            case "fix.mouseaccel":
                SetString(rec, RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed", "0");
                SetString(rec, RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold1", "0");
                SetString(rec, RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseThreshold2", "0");
                // The registry writes alone leave the current session unchanged, so acceleration
                // is also switched off live.
                ApplyMouse(false);
                rec.Description = "Accélération de la souris désactivée";
                break;
            case "fix.printqueue":
                await ClearPrintQueue(ct);
                rec.Description = "File d'impression vidée";
                break;
            case "fix.startup":
                // A null list is treated as empty, which journals a record with "0 programme(s)"
                // and no backups.
                var list = startupToDisable?.ToList() ?? [];
                foreach (var s in list)
                    DisableStartup(rec, s);
                rec.Description = $"{list.Count} programme(s) retiré(s) du démarrage";
                break;
            default:
                throw new ArgumentException("Correction inconnue : " + fixId);
        }
        // Each registry write has journaled the record already, so a step that throws leaves the
        // earlier writes undoable. This records the finished fix.
        Journal(rec);
        return rec;
    }

    /// <summary>Annule les corrections réversibles (valeurs d'origine restaurées).</summary>
    public static async Task UndoAsync(ChangeRecord rec, CancellationToken ct = default)
    {
        // Undoing is idempotent: records already undone, and irreversible ones, are left untouched
        // and are not rejournaled.
        if (!rec.Reversible || rec.Undone) return;
        // Reverse order matters when one value was backed up twice: the earliest snapshot, which
        // holds the true original, is written last.
        foreach (var r in rec.Registry.AsEnumerable().Reverse())
        {
            var (hive, sub) = Split(r.Key);
            // CreateSubKey opens the key, or recreates it if it has since been removed, so the
            // restore can still write.
            using var k = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).CreateSubKey(sub, true)!;
            if (r.Previous is null) { k.DeleteValue(r.Value, false); continue; }
            // A DWORD backup was stored as the int's decimal text, so int.Parse reads it back.
            if (r.Kind == "DWord") k.SetValue(r.Value, int.Parse(r.Previous), RegistryValueKind.DWord);
            else if (r.Kind == "Binary") k.SetValue(r.Value, Convert.FromHexString(r.Previous), RegistryValueKind.Binary);
            else k.SetValue(r.Value, r.Previous, RegistryValueKind.String);
        }
        if (!string.IsNullOrEmpty(rec.PreviousPowerPlan) && Guid.TryParse(rec.PreviousPowerPlan, out var plan))
            await ProcessRunner.RunAsync(ProcessRunner.Sys("powercfg.exe"), "/setactive " + plan.ToString("D"), TimeSpan.FromSeconds(15), ct);
        // The registry writes alone do not change the running session, so the restored thresholds
        // and speed are pushed live.
        if (rec.FixId == "fix.mouseaccel") ApplyMouse(true);
        rec.Undone = true;
        Journal(rec);
    }

    /// <summary>
    /// Any read or parse failure, like a missing file, yields an empty list instead of an
    /// exception.
    /// </summary>
    public static List<ChangeRecord> History()
    {
        try
        {
            return File.Exists(JournalPath) ? Core.Json.Deserialize<List<ChangeRecord>>(File.ReadAllText(JournalPath)) ?? [] : [];
        }
        catch { return []; }
    }

    /// <summary>
    /// Read-modify-write of the whole file: the record replaces the entry with the same Id or is
    /// appended. Because History returns empty when the file cannot be read, such a rewrite keeps
    /// only this record.
    /// </summary>
    private static void Journal(ChangeRecord rec)
    {
        var all = History();
        var i = all.FindIndex(r => r.Id == rec.Id);
        if (i >= 0) all[i] = rec; else all.Add(rec);
        File.WriteAllText(JournalPath, Core.Json.Serialize(all));
    }

    private static void Backup(ChangeRecord rec, RegistryHive hive, string sub, string value)
    {
        // The previous value is read before any write; SetDword, SetString and DisableStartup all
        // call this first.
        var prev = Reg.Value(hive, sub, value);
        using var k = Reg.Open(hive, sub);
        rec.Registry.Add(new RegistryBackup
        {
            Key = Reg.HivePrefix(hive) + "\\" + sub,
            Value = value,
            Kind = prev != null ? k?.GetValueKind(value).ToString() : null,
            Previous = prev is byte[] bytes ? Convert.ToHexString(bytes) : prev?.ToString(),
        });
    }

    private static void SetDword(ChangeRecord rec, RegistryHive hive, string sub, string value, int data)
    {
        Backup(rec, hive, sub, value);
        // The 64-bit view is used in each writer and in UndoAsync, so a backup and its restore hit
        // the same location.
        using var k = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).CreateSubKey(sub, true)!;
        k.SetValue(value, data, RegistryValueKind.DWord);
        // The journal is rewritten after each write, so a later failure still leaves this change
        // recorded for undo.
        Journal(rec);
    }

    private static void SetString(ChangeRecord rec, RegistryHive hive, string sub, string value, string data)
    {
        Backup(rec, hive, sub, value);
        using var k = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).CreateSubKey(sub, true)!;
        k.SetValue(value, data, RegistryValueKind.String);
        Journal(rec);
    }

    private static (RegistryHive, string) Split(string full)
    {
        var i = full.IndexOf('\\');
        // "HKCU" and "HKU" are matched explicitly; any other prefix maps to LocalMachine.
        var hive = full[..i] switch { "HKCU" => RegistryHive.CurrentUser, "HKU" => RegistryHive.Users, _ => RegistryHive.LocalMachine };
        return (hive, full[(i + 1)..]);
    }

    /// <summary>
    /// Disables a startup entry by writing a StartupApproved value, without removing the program's
    /// own Run entry or shortcut.
    /// </summary>
    private static void DisableStartup(ChangeRecord rec, StartupEntry s)
    {
        RegistryHive hive;
        string sub;
        string value;
        // Each location label maps to a StartupApproved subkey; anything unrecognized falls to the
        // current user's startup folder, keyed by Name plus ".lnk".
        switch (s.Location)
        {
            case "HKLM\\Run": (hive, sub, value) = (RegistryHive.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", s.Name); break;
            case "HKLM\\Run (32 bits)": (hive, sub, value) = (RegistryHive.LocalMachine, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run32", s.Name); break;
            case "HKCU\\Run": (hive, sub, value) = (RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run", s.Name); break;
            case var _ when s.Location.StartsWith("Démarrage (tous)"):
                hive = RegistryHive.LocalMachine;
                sub = @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder";
                // All-users startup items are keyed like the collector reads them: the shortcut's
                // file name, Name plus ".lnk".
                value = s.Name + ".lnk";
                break;
            default: (hive, sub, value) = (RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\StartupFolder", s.Name + ".lnk"); break;
        }
        // Backup runs first, so an entry that had no StartupApproved value is deleted on undo and
        // one that had a value gets its bytes back.
        Backup(rec, hive, sub, value);
        // Format Windows : 4 octets d'état (0x03 = désactivé), puis 8 octets d'horodatage
        var data = new byte[12];
        data[0] = 0x03;
        // Bytes 1 to 3 stay zero; the current UTC FILETIME, 8 bytes in the machine's byte order,
        // fills bytes 4 to 11.
        BitConverter.GetBytes(DateTime.UtcNow.ToFileTimeUtc()).CopyTo(data, 4);
        using var k = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).CreateSubKey(sub, true)!;
        k.SetValue(value, data, RegistryValueKind.Binary);
        Journal(rec);
    }

    /// <summary>
    /// Returns the bytes freed, summed from deleted files plus the recycle bin size measured before
    /// it is emptied.
    /// </summary>
    private static async Task<long> Cleanup(CancellationToken ct)
    {
        long freed = 0;
        var win = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        // With this cutoff, files written in the last 24 hours are kept; DateTime.MaxValue
        // elsewhere means every file qualifies.
        var yesterday = DateTime.Now.AddDays(-1);
        // Profils de tous les utilisateurs
        foreach (var (prof, _) in SoftwareCollector.UserProfiles())
        {
            freed += DeleteContents(Path.Combine(prof, @"AppData\Local\Temp"), yesterday, ct);
            // Crash dumps : supprimés quel que soit leur âge
            freed += DeleteContents(Path.Combine(prof, @"AppData\Local\CrashDumps"), DateTime.MaxValue, ct);
        }
        freed += DeleteContents(Path.Combine(win, "Temp"), yesterday, ct);
        freed += DeleteContents(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Microsoft\Windows\WER\ReportArchive"), DateTime.MaxValue, ct);
        freed += DeleteContents(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"Microsoft\Windows\WER\ReportQueue"), DateTime.MaxValue, ct);
        freed += DeleteContents(Path.Combine(win, @"LiveKernelReports"), DateTime.MaxValue, ct);
        // Cache de mises à jour : services arrêtés le temps du nettoyage
        await ProcessRunner.RunAsync(ProcessRunner.Sys("net.exe"), "stop wuauserv /y", TimeSpan.FromSeconds(60), ct);
        await ProcessRunner.RunAsync(ProcessRunner.Sys("net.exe"), "stop bits /y", TimeSpan.FromSeconds(60), ct);
        try
        {
            freed += DeleteContents(Path.Combine(win, @"SoftwareDistribution\Download"), DateTime.MaxValue, ct);
        }
        finally
        {
            // The services are restarted with CancellationToken.None, so a cancelled cleanup does
            // not leave them stopped.
            await ProcessRunner.RunAsync(ProcessRunner.Sys("net.exe"), "start bits", TimeSpan.FromSeconds(60), CancellationToken.None);
            await ProcessRunner.RunAsync(ProcessRunner.Sys("net.exe"), "start wuauserv", TimeSpan.FromSeconds(60), CancellationToken.None);
        }
        // Cache d'optimisation de livraison Windows
        await ProcessRunner.RunAsync(ProcessRunner.Sys(@"WindowsPowerShell\v1.0\powershell.exe"),
            "-NoProfile -NonInteractive -Command \"Delete-DeliveryOptimizationCache -Force\"", TimeSpan.FromMinutes(2), ct);
        // The size is added only when the query returns 0; the bin is emptied whether or not that
        // query succeeded.
        if (SHQueryRecycleBin(null, out var recycleSize) == 0) freed += recycleSize;
        SHEmptyRecycleBin(IntPtr.Zero, null, 0x7); // pas de confirmation, pas de son, pas de progression
        return freed;
    }

    /// <summary>
    /// Deletes only files last written before olderThan and returns their summed length; a file
    /// that cannot be deleted is skipped and not counted.
    /// </summary>
    private static long DeleteContents(string dir, DateTime olderThan, CancellationToken ct)
    {
        if (!Directory.Exists(dir)) return 0;
        long freed = 0;
        // Reparse points are skipped, so linked directories outside dir are not entered;
        // inaccessible entries are ignored rather than thrown.
        var opt = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint };
        foreach (var f in new DirectoryInfo(dir).EnumerateFiles("*", opt))
        {
            // Cancellation stops file deletion, but the pass over empty directories below still
            // runs.
            if (ct.IsCancellationRequested) break;
            try
            {
                if (f.LastWriteTime >= olderThan) continue;
                var len = f.Length;
                // Resetting the attributes clears read-only, which would otherwise make Delete
                // throw.
                f.Attributes = FileAttributes.Normal;
                f.Delete();
                freed += len;
            }
            catch { }
        }
        // répertoires vidés au passage
        foreach (var d in Directory.EnumerateDirectories(dir, "*", opt).OrderByDescending(d => d.Length))
        {
            try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); } catch { }
        }
        return freed;
    }

    /// <summary>
    /// The spooler is stopped so that its queued job files can be deleted; the freed size is
    /// discarded because the record has no place for it.
    /// </summary>
    private static async Task ClearPrintQueue(CancellationToken ct)
    {
        await ProcessRunner.RunAsync(ProcessRunner.Sys("net.exe"), "stop spooler /y", TimeSpan.FromSeconds(60), ct);
        try
        {
            DeleteContents(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), @"spool\PRINTERS"), DateTime.MaxValue, ct);
        }
        finally
        {
            // Like in Cleanup, the restart ignores cancellation so the spooler is always brought
            // back.
            await ProcessRunner.RunAsync(ProcessRunner.Sys("net.exe"), "start spooler", TimeSpan.FromSeconds(60), CancellationToken.None);
        }
    }

    private static void ApplyMouse(bool accel)
    {
        // Turning it back on pushes the values that undo restored, with Windows' defaults for a
        // missing one.
        int[] p = accel ? [Mouse("MouseThreshold1", 6), Mouse("MouseThreshold2", 10), Mouse("MouseSpeed", 1)] : [0, 0, 0];
        SystemParametersInfo(0x0004, 0, p, 0x3); // SPI_SETMOUSE
    }

    /// <summary>
    /// Reads a Control Panel\Mouse string and returns the fallback when it is missing or not an
    /// integer.
    /// </summary>
    private static int Mouse(string value, int fallback)
        => int.TryParse(Reg.Str(RegistryHive.CurrentUser, @"Control Panel\Mouse", value), out var v) ? v : fallback;

    // --- Corbeille ---
    [DllImport("shell32.dll", EntryPoint = "SHQueryRecycleBinW", CharSet = CharSet.Unicode)]
    private static extern int SHQueryRecycleBinNative(string? root, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", EntryPoint = "SHEmptyRecycleBin", CharSet = CharSet.Unicode)]
    private static extern int SHEmptyRecycleBin(nint hwnd, string? root, uint flags);

    /// <summary>
    /// Wraps the native query so callers get the total size directly and the struct setup stays in
    /// one place.
    /// </summary>
    private static int SHQueryRecycleBin(string? root, out long size)
    {
        // cbSize must hold the marshalled size. In a 64-bit process this is 24 bytes: 4, then 4 of
        // padding before the two 8-byte fields.
        var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
        var r = SHQueryRecycleBinNative(root, ref info);
        size = info.i64Size;
        return r;
    }

    /// <summary>
    /// Sequential layout keeps the field order for marshalling.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SHQUERYRBINFO
    {
        public int cbSize;
        public long i64Size;
        public long i64NumItems;
    }

    /// <summary>
    /// Called only by ApplyMouse, with the three ints passed as the array.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SystemParametersInfo")]
    private static extern bool SystemParametersInfo(uint action, uint param, int[]? vparam, uint winIni);
}
