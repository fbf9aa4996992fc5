/*
 * Moves a program's leftovers into a timestamped quarantine folder, backing each one up first, and
 * can later put them back. RemoveAsync sorts the items so services and scheduled tasks go first.
 * It records one manifest entry per item, holding the backup file name, the outcome and any error,
 * then writes the manifest as JSON into that folder. RestoreAsync reads the manifest back and
 * replays the removed entries in reverse order, using reg import, schtasks /create or a file move.
 * List yields every folder that holds a readable manifest.
 */
using System.Text;
using System.Text.RegularExpressions;
using RallaTia.Core;
using RallaTia.Core.Config;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;
using Microsoft.Win32;

namespace RallaTia.Uninstaller;

/// <summary>
/// Outcome summary filled by UninstallEngine.Verify from the quarantine manifest and a fresh scan;
/// the counts come from manifest entries, not from the items passed in.
/// </summary>
public sealed class UninstallReport
{
    public string Program { get; set; } = "";
    public int? UninstallerExitCode { get; set; }
    public bool UninstallEntryGone { get; set; }
    public int LeftoversFound { get; set; }
    public int LeftoversRemoved { get; set; }
    public int PendingReboot { get; set; }
    public List<string> StillPresent { get; set; } = [];
    public List<string> Errors { get; set; } = [];
    public string? QuarantineFolder { get; set; }
}

public static class Quarantine
{
    /// <summary>
    /// Written by RemoveAsync and rewritten by RestoreAsync; List skips any folder that lacks this
    /// file.
    /// </summary>
    public const string ManifestName = "manifeste.json";
    /// <summary>
    /// Passed to MoveFileEx with a null new name, which asks Windows to delete the path at the next
    /// restart.
    /// </summary>
    private const int MOVEFILE_DELAY_UNTIL_REBOOT = 4;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern bool MoveFileEx(string existing, string? newName, int flags);

    /// <summary>Copie, exporte puis retire chaque élément ; le manifeste permet la restauration.</summary>
    public static async Task<(QuarantineManifest manifest, string folder)> RemoveAsync(string programName,
        IEnumerable<Leftover> items, string restorePoint, CancellationToken ct)
    {
        // Characters other than word characters, hyphens, dots and spaces become underscores, so
        // "App/Pro:1" becomes "App_Pro_1".
        var safe = Regex.Replace(programName, @"[^\w\-. ]", "_").Trim();
        var root = AppPaths.Quarantine;
        // The local timestamp prefix makes the descending name sort in List come out newest first;
        // the program part is cut to 40 characters.
        var folder = Path.Combine(root, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}_{(safe.Length > 40 ? safe[..40] : safe)}");
        Directory.CreateDirectory(folder);

        var manifest = new QuarantineManifest { Program = programName, RestorePoint = restorePoint };
        // Numbering starts at 001 and prefixes every backup name, so two items with the same file
        // name cannot collide in the folder.
        var n = 0;
        // Les services et tâches d'abord (ils peuvent empêcher les suppressions de fichiers).
        foreach (var item in items.OrderBy(i => i.Kind switch
        {
            LeftoverKind.Service => 0, LeftoverKind.ScheduledTask => 1,
            LeftoverKind.RegistryValue => 2, LeftoverKind.RegistryKey => 3, _ => 4
        }))
        {
            // Cancellation is checked once per item and propagates out, so the manifest write at
            // the end is not reached.
            ct.ThrowIfCancellationRequested();
            var entry = new QuarantineEntry { Kind = item.Kind, OriginalPath = item.Path, ValueName = item.ValueName };
            // The entry is added before any work, so skipped or failed items still appear in the
            // manifest with their Error.
            manifest.Entries.Add(entry);
            var id = (++n).ToString("000");
            // Every command below wraps the path in double quotes, so a path containing one is
            // refused rather than passed on.
            if (item.Path.Contains('"'))
            {
                entry.Error = "nom contenant des guillemets : ignoré par sécurité";
                continue;
            }
            try
            {
                switch (item.Kind)
                {
                    case LeftoverKind.Service:
                        // The stop result is ignored; the service key is exported and deleted
                        // whether or not the stop succeeded.
                        await ProcessRunner.RunAsync(ProcessRunner.Sys("sc.exe"), $"stop \"{item.Path}\"",
                            TimeSpan.FromSeconds(30), ct, noConsole: true);
                        entry.Backup = id + "_service.reg";
                        await Export(@"HKLM\SYSTEM\CurrentControlSet\Services\" + item.Path, Path.Combine(folder, entry.Backup), ct);
                        var del = await ProcessRunner.RunAsync(ProcessRunner.Sys("sc.exe"), $"delete \"{item.Path}\"",
                            TimeSpan.FromSeconds(30), ct, noConsole: true);
                        // Exit code 1072 counts as removed but waiting for a restart; any other
                        // non-zero code leaves the entry not removed, with sc.exe's output as the
                        // error.
                        entry.Removed = del.ExitCode == 0 || del.ExitCode == 1072;
                        entry.PendingReboot = del.ExitCode == 1072;
                        if (!entry.Removed) entry.Error = del.StdOut.Trim();
                        break;

                    case LeftoverKind.ScheduledTask:
                    {
                        entry.Backup = id + "_task.xml";
                        var xml = await ProcessRunner.RunAsync(ProcessRunner.Sys("schtasks.exe"),
                            $"/query /tn \"{item.Path}\" /xml", TimeSpan.FromSeconds(30), ct, Encoding.UTF8, noConsole: true);
                        // The XML is saved as UTF-16 only when the query succeeded, but the delete
                        // below runs either way.
                        if (xml.ExitCode == 0) await File.WriteAllTextAsync(Path.Combine(folder, entry.Backup), xml.StdOut, Encoding.Unicode, ct);
                        var rm = await ProcessRunner.RunAsync(ProcessRunner.Sys("schtasks.exe"),
                            $"/delete /tn \"{item.Path}\" /f", TimeSpan.FromSeconds(30), ct, noConsole: true);
                        entry.Removed = rm.ExitCode == 0;
                        if (!entry.Removed) entry.Error = rm.StdErr.Trim();
                        break;
                    }

                    case LeftoverKind.RegistryKey:
                        entry.Backup = id + "_cle.reg";
                        // A key is never deleted without its .reg backup: a failed export leaves
                        // it untouched and records the error.
                        if (!await Export(item.Path, Path.Combine(folder, entry.Backup), ct)) { entry.Error = "export impossible"; break; }
                        var (hive, sub) = LeftoverScanner.SplitRegistryPath(item.Path);
                        using (var bk = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
                            bk.DeleteSubKeyTree(sub, false);
                        // Success is judged by checking again in the 64-bit view rather than by
                        // trusting DeleteSubKeyTree, which is told not to throw on a missing key.
                        entry.Removed = !Reg.KeyExists(hive, sub, RegistryView.Registry64);
                        break;

                    case LeftoverKind.RegistryValue:
                        entry.Backup = id + "_valeur.reg";
                        if (!await Export(item.Path, Path.Combine(folder, entry.Backup), ct)) { entry.Error = "export impossible"; break; }
                        var (h, s) = LeftoverScanner.SplitRegistryPath(item.Path);
                        using (var rk = RegistryKey.OpenBaseKey(h, RegistryView.Registry64).OpenSubKey(s, true))
                        {
                            // A null ValueName means the default value (empty name); if the subkey
                            // is missing, rk is null and Removed comes out true because the
                            // null-conditional read yields null.
                            rk?.DeleteValue(item.ValueName ?? "", false);
                            entry.Removed = rk?.GetValue(item.ValueName ?? "") == null;
                        }
                        break;

                    case LeftoverKind.Folder:
                    case LeftoverKind.File:
                    {
                        // For example, the third item C:\App\Data is saved as "003_Data" inside
                        // the quarantine folder.
                        entry.Backup = id + "_" + Path.GetFileName(item.Path);
                        var target = Path.Combine(folder, entry.Backup);
                        (entry.Removed, entry.PendingReboot, entry.Error) = MoveToQuarantine(item.Path, target, item.Kind == LeftoverKind.Folder);
                        break;
                    }
                }
            }
            catch (Exception ex) { entry.Error = ex.Message; }
        }

        // The manifest is written once, after every item has been handled; List and RestoreAsync
        // depend on it.
        await File.WriteAllTextAsync(Path.Combine(folder, ManifestName), Json.Serialize(manifest, true), ct);
        return (manifest, folder);
    }

    /// <summary>
    /// Counts as success only if reg.exe exits with 0 and the file really exists; /y overwrites an
    /// existing file of that name.
    /// </summary>
    private static async Task<bool> Export(string key, string file, CancellationToken ct)
    {
        var r = await ProcessRunner.RunAsync(ProcessRunner.Sys("reg.exe"),
            $"export \"{key}\" \"{file}\" /y", TimeSpan.FromSeconds(60), ct, noConsole: true);
        return r.ExitCode == 0 && File.Exists(file);
    }

    /// <summary>
    /// Returns removed = true as soon as a backup copy exists, even if some originals are only
    /// scheduled for deletion at restart (pending) or were kept because they were not copied
    /// (error).
    /// </summary>
    private static (bool removed, bool pending, string? error) MoveToQuarantine(string source, string target, bool isFolder)
    {
        // Déplacement d'abord (sauvegarde immédiate), repli en copie + suppression.
        try
        {
            // A move fails with IOException across volumes or on locked content, and with
            // UnauthorizedAccessException on denied access; both fall through to copy then delete.
            if (isFolder) Directory.Move(source, target);
            else File.Move(source, target);
            return (true, false, null);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        var pending = false;
        string? error = null;
        try
        {
            // If the copy throws, nothing in the source is deleted and the entry stays not
            // removed; the target may hold a partial copy.
            if (isFolder) CopyDirectory(source, target);
            else File.Copy(source, target, true);
        }
        catch (Exception ex) { return (false, false, "copie impossible : " + ex.Message); }

        if (isFolder)
        {
            // AttributesToSkip None also includes hidden and system files, which the default
            // options skip. ToList fixes the list before deleting.
            // A file the copy could not take is left in place and reported, never deleted without
            // its backup.
            foreach (var file in Directory.EnumerateFiles(source, "*", new EnumerationOptions
                     { RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None }).ToList())
                if (!File.Exists(Path.Combine(target, Path.GetRelativePath(source, file)))) error = "copie impossible : " + file;
                else if (!TryDelete(file)) { pending = true; MoveFileEx(file, null, MOVEFILE_DELAY_UNTIL_REBOOT); }
            // Sorting by descending path length puts children before parents and the root last;
            // the non-recursive Delete fails on any directory still holding a kept file, which is
            // then scheduled for deletion at restart.
            foreach (var dir in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories)
                         .OrderByDescending(d => d.Length).Append(source))
                try { Directory.Delete(dir, false); }
                catch { pending = true; MoveFileEx(dir, null, MOVEFILE_DELAY_UNTIL_REBOOT); }
        }
        else if (!TryDelete(source))
        {
            // A locked single file has already been copied, so it is scheduled for deletion at the
            // next restart instead.
            pending = true; MoveFileEx(source, null, MOVEFILE_DELAY_UNTIL_REBOOT);
        }

        return (true, pending, error);
    }

    /// <summary>
    /// Attributes are reset to Normal first so that read-only files can be deleted; any failure
    /// only returns false.
    /// </summary>
    private static bool TryDelete(string file)
    {
        try { File.SetAttributes(file, FileAttributes.Normal); File.Delete(file); return true; }
        catch { return false; }
    }

    /// <summary>
    /// Files that throw IOException are skipped silently, and reparse-point directories are not
    /// followed; the per-file existence check in MoveToQuarantine catches what was not copied.
    /// </summary>
    private static void CopyDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.EnumerateFiles(src))
            try { File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), true); } catch (IOException) { }
        foreach (var d in Directory.EnumerateDirectories(src))
            if (!File.GetAttributes(d).HasFlag(FileAttributes.ReparsePoint))
                CopyDirectory(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    /// <summary>Désinstallations archivées (les plus récentes d'abord).</summary>
    public static IEnumerable<(string Folder, QuarantineManifest Manifest)> List()
    {
        // Folder names start with the timestamp, so sorting full paths descending lists the newest
        // uninstall first.
        foreach (var dir in Directory.GetDirectories(AppPaths.Quarantine).OrderByDescending(d => d))
        {
            var manifestPath = Path.Combine(dir, ManifestName);
            if (!File.Exists(manifestPath)) continue;
            QuarantineManifest? m = null;
            // A manifest that cannot be read or parsed hides that folder rather than failing the
            // whole listing.
            try { m = Json.Deserialize<QuarantineManifest>(File.ReadAllText(manifestPath)); } catch { }
            if (m is not null) yield return (dir, m);
        }
    }

    /// <summary>Remet en place les éléments déplacés (fichiers, registre, services, tâches).</summary>
    public static async Task<List<string>> RestoreAsync(string folder, CancellationToken ct = default)
    {
        var errors = new List<string>();
        var manifestPath = Path.Combine(folder, ManifestName);
        var manifest = Json.Deserialize<QuarantineManifest>(await File.ReadAllTextAsync(manifestPath, ct))
                       ?? throw new InvalidDataException("manifeste illisible");
        // Only removed entries with a backup are replayed, in reverse removal order: files and
        // folders first, then registry values and keys, tasks, and services last.
        foreach (var e in manifest.Entries.Where(e => e.Removed && e.Backup is not null).Reverse())
        {
            // Backup must be a bare file name, so the combined path stays inside the quarantine
            // folder; quotes are refused for the same reason as in RemoveAsync.
            if (Path.GetFileName(e.Backup) != e.Backup || e.OriginalPath.Contains('"')) { errors.Add(e.OriginalPath + " : entrée invalide"); continue; }
            var backup = Path.Combine(folder, e.Backup!);
            try
            {
                switch (e.Kind)
                {
                    case LeftoverKind.RegistryKey:
                    case LeftoverKind.RegistryValue:
                    // A service comes back by importing its exported Services key; it is not
                    // started here.
                    case LeftoverKind.Service:
                    {
                        var imp = await ProcessRunner.RunAsync(ProcessRunner.Sys("reg.exe"),
                            $"import \"{backup}\"", TimeSpan.FromSeconds(60), ct, noConsole: true);
                        if (imp.ExitCode != 0) errors.Add(e.OriginalPath + " : " + imp.StdErr.Trim());
                        break;
                    }
                    case LeftoverKind.ScheduledTask:
                    {
                        var crt = await ProcessRunner.RunAsync(ProcessRunner.Sys("schtasks.exe"),
                            $"/create /tn \"{e.OriginalPath}\" /xml \"{backup}\" /f", TimeSpan.FromSeconds(30), ct, noConsole: true);
                        if (crt.ExitCode != 0) errors.Add(e.OriginalPath + " : " + crt.StdErr.Trim());
                        break;
                    }
                    case LeftoverKind.Folder:
                        // An existing folder is never overwritten; the entry is reported and
                        // skipped.
                        if (Directory.Exists(e.OriginalPath)) { errors.Add(e.OriginalPath + " existe déjà"); break; }
                        Directory.CreateDirectory(Path.GetDirectoryName(e.OriginalPath)!);
                        MoveOrCopy(backup, e.OriginalPath, folder: true);
                        break;
                    case LeftoverKind.File:
                        if (File.Exists(e.OriginalPath)) { errors.Add(e.OriginalPath + " existe déjà"); break; }
                        Directory.CreateDirectory(Path.GetDirectoryName(e.OriginalPath)!);
                        MoveOrCopy(backup, e.OriginalPath, folder: false);
                        break;
                }
            }
            catch (Exception ex) { errors.Add(e.OriginalPath + " : " + ex.Message); }
        }
        // Restored is true only if every replayed entry succeeded; the manifest is rewritten in
        // both cases.
        manifest.Restored = errors.Count == 0;
        await File.WriteAllTextAsync(manifestPath, Json.Serialize(manifest, true), ct);
        return errors;
    }

    /// <summary>
    /// When the move throws IOException, the copy fallback leaves the backup in place; File.Copy
    /// does not overwrite, so an existing destination throws to the caller.
    /// </summary>
    private static void MoveOrCopy(string src, string dst, bool folder)
    {
        try { if (folder) Directory.Move(src, dst); else File.Move(src, dst); }
        catch (IOException) { if (folder) CopyDirectory(src, dst); else File.Copy(src, dst); }
    }
}
