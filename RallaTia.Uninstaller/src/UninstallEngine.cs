/*
 * Finds an installed program in the system's list, builds and checks its uninstall command, runs
 * it, and checks what remains afterwards. UninstallCommand produces the command that
 * RunOfficialUninstallerAsync executes, and UnsignedUninstaller vets the executable inside such a
 * command. Verify merges the counts from the quarantine manifest with a fresh program list and a
 * second leftover scan.
 */
using System.Text.RegularExpressions;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;
using RallaTia.Collectors;
using Microsoft.Win32;

namespace RallaTia.Uninstaller;

public static class UninstallEngine
{
    /// <summary>
    /// Case-insensitive match on the registry key; returns null when no installed program has that
    /// key.
    /// </summary>
    public static InstalledProgram? Find(string registryKey)
        => SoftwareCollector.Programs().FirstOrDefault(p =>
            p.RegistryKey.Equals(registryKey, StringComparison.OrdinalIgnoreCase));

    /// <summary>Commande de désinstallation officielle (msiexec /x pour les MSI).</summary>
    public static string? UninstallCommand(InstalledProgram p)
    {
        // Takes a braced 36-character GUID only at the end of the key, as in a key ending
        // "{12345678-1234-1234-1234-123456789012}".
        var guid = Regex.Match(p.RegistryKey, @"\{[0-9A-Fa-f-]{36}\}$").Value;
        if (p.IsMsi && guid.Length > 0) return $"\"{ProcessRunner.Sys("msiexec.exe")}\" /x {guid}";
        var command = p.UninstallString?.Trim();
        if (string.IsNullOrEmpty(command)) return null;
        if (command.Contains("msiexec", StringComparison.OrdinalIgnoreCase))
            // Désinstallation, pas réparation : /X remplace /I.
            return Regex.Replace(command, @"/I\s*(\{)", "/X$1", RegexOptions.IgnoreCase);
        if (!command.StartsWith('"'))
        {
            // Chaîne non citée avec espaces dans le chemin : on cite l'exécutable.
            var exe = CommandLine.ExtractExecutable(command);
            if (exe is not null && command.StartsWith(exe, StringComparison.OrdinalIgnoreCase) && exe.Contains(' '))
                command = '"' + exe + '"' + command[exe.Length..];
        }
        return command;
    }

    /// <summary>Chemin du désinstalleur s'il n'est pas signé proprement (protection contre les détournements).</summary>
    public static string? UnsignedUninstaller(string command)
    {
        var exe = CommandLine.ExtractExecutable(command)?.Trim('"');
        if (string.IsNullOrEmpty(exe)) return command;
        // msiexec is exempted only as the system's own copy: a bare name or one in a system folder.
        if (new[] { "", Environment.SystemDirectory, Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) }
                .Any(d => exe.Equals(Path.Combine(d, "msiexec.exe"), StringComparison.OrdinalIgnoreCase))) return null;
        // A missing executable is returned as suspect rather than treated as acceptable.
        if (!File.Exists(exe)) return exe;
        return Authenticode.CheckFresh(exe).State == SignatureState.Trusted ? null : exe;
    }

    /// <summary>Lance le désinstalleur du programme et attend la fin.</summary>
    public static async Task<int?> RunOfficialUninstallerAsync(InstalledProgram p, CancellationToken ct)
    {
        var command = UninstallCommand(p) ?? throw new InvalidOperationException("Ce programme ne fournit pas de désinstalleur.");
        // Waits up to 45 minutes for the whole process tree and returns its nullable exit code.
        return await JobProcess.RunAndWaitTreeAsync(command, TimeSpan.FromMinutes(45), ct);
    }

    public static List<Leftover> ScanLeftovers(InstalledProgram p, CancellationToken ct = default)
        => LeftoverScanner.Scan(p, SoftwareCollector.Programs(), ct);

    public static UninstallReport Verify(InstalledProgram p, IEnumerable<Leftover> removed,
        QuarantineManifest manifest, string folder, int? exitCode)
    {
        var report = new UninstallReport
        {
            Program = p.Name,
            UninstallerExitCode = exitCode,
            QuarantineFolder = folder,
            LeftoversFound = manifest.Entries.Count,
            LeftoversRemoved = manifest.Entries.Count(e => e.Removed),
            PendingReboot = manifest.Entries.Count(e => e.PendingReboot),
            Errors = manifest.Entries.Where(e => e.Error is not null).Select(e => e.OriginalPath + " : " + e.Error).ToList()
        };
        var programs = SoftwareCollector.Programs();
        report.UninstallEntryGone = !programs.Any(x => x.RegistryKey.Equals(p.RegistryKey, StringComparison.OrdinalIgnoreCase));
        if (!report.UninstallEntryGone) report.StillPresent.Add("Entrée « Programmes et fonctionnalités »");

        // Rescans against the program list just fetched, so programs still installed are taken
        // into account.
        var leftoversAfter = LeftoverScanner.Scan(p, programs);
        foreach (var l in leftoversAfter)
        {
            // Les éléments confiés au redémarrage comptent comme traités.
            var matching = manifest.Entries.FirstOrDefault(e => e.OriginalPath.Equals(l.Path, StringComparison.OrdinalIgnoreCase) && e.ValueName == l.ValueName);
            // Items scheduled for deletion at restart are skipped, and leftovers absent from the
            // manifest are reported only when their Confidence is High.
            if (matching?.PendingReboot == true || (matching is null && l.Confidence != Confidence.High)) continue;
            report.StillPresent.Add(l.Display);
        }
        return report;
    }
}
