/*
 * Covers the safe-fix journal: applying a fix, reading it back from the history, undoing it, and
 * refusing failed or unknown fixes without leaving a trace. It then checks how uninstall commands
 * are built from an installed program entry and which uninstaller paths are reported by
 * UnsignedUninstaller. It also checks how product names and publishers are trimmed for the
 * leftover search, and how RestoreAsync puts a quarantine folder back using its manifest.
 * SafeFixes.History is a persisted journal that may hold other entries, so records are found by
 * Id, never by position.
 */
using RallaTia.Core;
using RallaTia.Core.Model;
using RallaTia.Fixes;
using RallaTia.Uninstaller;

namespace RallaTia.Tests;

public class FixesUninstallerTests
{
    [Fact]
    public async Task Fixes_are_journaled_and_undone_in_the_journal()
    {
        // Every known fix id carries the "fix." prefix.
        Assert.All(SafeFixes.Known, id => Assert.StartsWith("fix.", id));
        // Cleanup and print-queue fixes cannot be undone, while the startup fix can.
        Assert.False(SafeFixes.IsReversible("fix.cleanup"));
        Assert.False(SafeFixes.IsReversible("fix.printqueue"));
        Assert.True(SafeFixes.IsReversible("fix.startup"));

        var rec = await SafeFixes.ApplyAsync("fix.startup", CancellationToken.None, []);
        // The record is looked up by its Id, because the journal may already hold entries from
        // earlier runs.
        var saved = SafeFixes.History().Single(r => r.Id == rec.Id);
        Assert.Equal("fix.startup", saved.FixId);
        Assert.True(saved.Reversible);
        Assert.False(saved.Undone);

        // Undo marks the journal record as undone instead of removing it, so the same record is
        // found again afterwards.
        await SafeFixes.UndoAsync(rec);
        Assert.True(SafeFixes.History().Single(r => r.Id == rec.Id).Undone);

        // A step that fails (no registry here) journals nothing; an unknown id is refused.
        int before = SafeFixes.History().Count;
        await Assert.ThrowsAnyAsync<Exception>(() => SafeFixes.ApplyAsync("fix.gamemode", CancellationToken.None));
        await Assert.ThrowsAsync<ArgumentException>(() => SafeFixes.ApplyAsync("fix.unknown", CancellationToken.None));
        // The count is taken before both failing calls, so an equal count shows that neither the
        // failed step nor the refused id added an entry.
        Assert.Equal(before, SafeFixes.History().Count);
    }

    [Fact]
    public void Uninstall_commands_come_from_the_product_code_or_the_registered_command()
    {
        // For an MSI entry, the product code is taken from RegistryKey and the registered
        // UninstallString is ignored. The command calls msiexec by its quoted full path with /x.
        var msi = new InstalledProgram { Name = "Tool", IsMsi = true, RegistryKey = "{12345678-ABCD-1234-ABCD-1234567890AB}", UninstallString = "ignored" };
        Assert.EndsWith("msiexec.exe\" /x {12345678-ABCD-1234-ABCD-1234567890AB}", UninstallEngine.UninstallCommand(msi));
        // A registered MsiExec /I command (install or repair) is rewritten to /X with the same
        // product code.
        var repair = new InstalledProgram { RegistryKey = "Tool", UninstallString = "MsiExec.exe /I{12345678-ABCD-1234-ABCD-1234567890AB}" };
        Assert.Equal("MsiExec.exe /X{12345678-ABCD-1234-ABCD-1234567890AB}", UninstallEngine.UninstallCommand(repair));
        // An unquoted path containing spaces is quoted up to the executable, and its arguments are
        // kept.
        var exe = new InstalledProgram { RegistryKey = "App", UninstallString = @"C:\Program Files\App\unins000.exe /SILENT" };
        Assert.Equal("\"C:\\Program Files\\App\\unins000.exe\" /SILENT", UninstallEngine.UninstallCommand(exe));
        // With no uninstall string and no MSI flag, there is no command.
        Assert.Null(UninstallEngine.UninstallCommand(new InstalledProgram { RegistryKey = "None" }));
        // A bare msiexec with no folder resolves to the system copy and is not reported.
        Assert.Null(UninstallEngine.UnsignedUninstaller("msiexec.exe /x {1}"));
        // Only the executable path is returned, without its arguments.
        Assert.Equal("/nowhere/unins.exe", UninstallEngine.UnsignedUninstaller("/nowhere/unins.exe /S"));
        // Only the system's own msiexec is exempt, not a copy of that name elsewhere.
        Assert.Equal("/nowhere/msiexec.exe", UninstallEngine.UnsignedUninstaller("/nowhere/msiexec.exe /x {1}"));
    }

    [Fact]
    public void Leftover_names_and_publishers_are_cleaned()
    {
        // The version number and the "(x64)" tag are stripped. The result starts with the full
        // cleaned name, followed by shorter prefixes down to the first word alone.
        Assert.Equal(["DMD-Pack5 Real Time Logging", "DMD-Pack5 Real", "DMD-Pack5"], LeftoverScanner.Names("DMD-Pack5 Real Time Logging 5.6.1 (x64)"));
        // A "64-bit" suffix is stripped the same way.
        Assert.Equal(["Nordwind Disk Tool", "Nordwind Disk", "Nordwind"], LeftoverScanner.Names("Nordwind Disk Tool 64-bit"));
        // The "Software GmbH" suffix is removed from the publisher.
        Assert.Equal("Nordwind", LeftoverScanner.CleanPublisher("Nordwind Software GmbH"));
        Assert.Null(LeftoverScanner.CleanPublisher("ABC Inc."));
        // A null publisher gives null.
        Assert.Null(LeftoverScanner.CleanPublisher(null));
    }

    [Fact]
    public async Task Quarantine_puts_back_files_and_folders_and_reports_what_it_cannot()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var q = Directory.CreateDirectory(Path.Combine(root, "quarantine")).FullName;
        File.WriteAllText(Path.Combine(q, "001_settings.ini"), "x=1");
        Directory.CreateDirectory(Path.Combine(q, "002_Data"));
        File.WriteAllText(Path.Combine(q, "002_Data", "cache.bin"), "data");
        // This backup's target already exists with new content, so restoring it has to leave that
        // file alone and report it.
        File.WriteAllText(Path.Combine(q, "003_taken.txt"), "old");
        string taken = Path.Combine(root, "app", "taken.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(taken)!);
        File.WriteAllText(taken, "new");
        // The fourth entry's Backup climbs out of the quarantine folder with "..", and must be
        // rejected rather than followed.
        var manifest = new QuarantineManifest
        {
            Program = "App",
            Entries =
            {
                new QuarantineEntry { Kind = LeftoverKind.File, OriginalPath = Path.Combine(root, "app", "settings.ini"), Backup = "001_settings.ini", Removed = true },
                new QuarantineEntry { Kind = LeftoverKind.Folder, OriginalPath = Path.Combine(root, "app", "Data"), Backup = "002_Data", Removed = true },
                new QuarantineEntry { Kind = LeftoverKind.File, OriginalPath = taken, Backup = "003_taken.txt", Removed = true },
                new QuarantineEntry { Kind = LeftoverKind.File, OriginalPath = Path.Combine(root, "evil"), Backup = "../outside", Removed = true },
            },
        };
        File.WriteAllText(Path.Combine(q, Quarantine.ManifestName), Json.Serialize(manifest, true));

        var errors = await Quarantine.RestoreAsync(q);

        Assert.Equal("x=1", File.ReadAllText(Path.Combine(root, "app", "settings.ini")));
        Assert.Equal("data", File.ReadAllText(Path.Combine(root, "app", "Data", "cache.bin")));
        // The file that already existed keeps its "new" content.
        Assert.Equal("new", File.ReadAllText(taken));
        // The two errors are the existing file and the rejected entry. The file and folder
        // restores succeed.
        Assert.Equal(2, errors.Count);
        Assert.Contains(errors, e => e.StartsWith(taken));
        // The error text for a rejected entry is in French.
        Assert.Contains(errors, e => e.Contains("entrée invalide"));
        // With errors left, the manifest is saved with Restored still false.
        Assert.False(Json.Deserialize<QuarantineManifest>(File.ReadAllText(Path.Combine(q, Quarantine.ManifestName)))!.Restored);
    }
}
