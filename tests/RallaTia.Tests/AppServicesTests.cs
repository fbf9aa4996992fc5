/*
 * Exercises the app services end to end. It runs a quick scan through ScanService while a recorder
 * collects every progress report, then cancels a scan before it starts. It also checks the module
 * list, estimates and duration text, masking a report for sharing, and saving and loading
 * preferences. LocalTargets points the network targets at a loopback port whose listener is
 * already stopped when the dictionary is returned, so network checks get no answer.
 */
using System.Net;
using System.Net.Sockets;
using RallaTia.App;
using RallaTia.App.Services;
using RallaTia.Core;
using RallaTia.Core.Config;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Reporting;

namespace RallaTia.Tests;

public class AppServicesTests
{
    /// <summary>
    /// Report locks because progress can arrive from several threads; the tests read Seen only
    /// after the scan has ended.
    /// </summary>
    private sealed class Recorder : IProgress<ScanProgress>
    {
        public readonly List<ScanProgress> Seen = [];
        public void Report(ScanProgress value) { lock (Seen) Seen.Add(value); }
    }

    private static Dictionary<string, string> LocalTargets()
    {
        // Port 0 lets the system pick a free port; the using statement stops the listener as the
        // method returns, leaving a port nothing answers on.
        using var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        return new() { [ScanContext.NetTargetsOption] = $"127.0.0.1:{((IPEndPoint)l.LocalEndpoint).Port}" };
    }

    [Fact]
    public async Task A_quick_scan_runs_every_module_analyses_and_saves()
    {
        var progress = new Recorder();
        var (report, folder) = await ScanService.RunAsync(ScanProfile.Quick.Id, ScanProfile.Quick.Modules, false, progress, CancellationToken.None, LocalTargets());

        Assert.Equal(ScanProfile.Quick.Modules.Order(), report.Meta.Modules.Order());
        // The last report must be the "done" entry at fraction 1, after one entry per module, all
        // with fractions between 0 and 1.
        Assert.Equal("done", progress.Seen[^1].Module);
        Assert.Equal(1, progress.Seen[^1].Fraction);
        foreach (var id in ScanProfile.Quick.Modules) Assert.Contains(progress.Seen, p => p.Module == id);
        Assert.All(progress.Seen, p => Assert.InRange(p.Fraction, 0, 1));
        Assert.Equal("quick", report.Meta.Profile);
        Assert.Equal(ScanService.Version, report.Meta.ToolVersion);
        Assert.Equal(Environment.MachineName, report.Meta.MachineName);
        Assert.NotNull(report.Meta.RulesVersion);
        Assert.NotNull(report.Score);
        Assert.NotNull(report.Reinstall);
        Assert.NotEmpty(report.Errors);
        // The targets point at the stopped loopback port, so the scan must conclude the internet
        // is unreachable.
        Assert.False(report.Network!.InternetReachable);
        foreach (var f in new[] { ReportStore.JsonName, ReportStore.HtmlName, ReportStore.MarkdownName, ReportStore.TxtName })
            Assert.True(File.Exists(Path.Combine(folder, f)), f);
    }

    [Fact]
    public async Task A_cancelled_scan_ends_without_saving()
    {
        using var cts = new CancellationTokenSource();
        var progress = new Recorder();
        // The token is cancelled before the call, so RunAsync must throw and never reach the
        // "done" report that precedes saving.
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            ScanService.RunAsync("quick", ScanProfile.Quick.Modules, false, progress, cts.Token, LocalTargets()));
        Assert.DoesNotContain(progress.Seen, p => p.Module == "done");
    }

    [Fact]
    public void Module_list_estimates_and_durations()
    {
        var ids = ScanService.AllModules.Select(m => m.Id).ToList();
        Assert.Equal([.. ModuleIds.Collect, .. ModuleIds.Tests, .. ModuleIds.StressAll], ids);
        // The stress module counts five phases, so its estimate is 5 × StressSecondsPerTest, as
        // StressModule.Estimate computes.
        Assert.Equal(TimeSpan.FromSeconds(BuildConfig.StressSecondsPerTest * 5), ScanService.Estimate([ModuleIds.Stress]));
        Assert.Equal("45 s", ScanService.FormatDuration(TimeSpan.FromSeconds(45)));
        // 185 s is 3 min plus 5 s, with the seconds padded to two digits; 62 min below becomes 1 h
        // 02 min.
        Assert.Equal("3 min 05 s", ScanService.FormatDuration(TimeSpan.FromSeconds(185)));
        Assert.Equal("1 h 02 min", ScanService.FormatDuration(TimeSpan.FromMinutes(62)));
    }

    [Fact]
    public void Sharing_masks_what_each_preference_names_and_keeps_the_original()
    {
        var report = new DiagReport
        {
            // Names that are also property names and enum values of the report.
            Meta = { MachineName = "Gaming", UserName = "alice" },
            Security = new SecurityInfo { LocalAdmins = { @"GAMING\Info" } },
            Gaming = new GamingInfo { GameMode = true },
            Os = new OsInfo { RegisteredOwner = "Alice Martin" },
            Hardware = new HardwareInfo { System = { SerialNumber = "SN-998877" } },
            Storage = new StorageInfo { Disks = { new DiskInfo { SerialNumber = "DISK-4455" } } },
            Network = new NetworkInfo { Adapters = { new NetAdapter { Name = "Ethernet", MacAddress = "00-11-22-33-44-55", IPv4 = { "192.168.1.20" } } } },
            Findings = { new Finding { Id = "x", Tech = { Evidence = { @"C:\Users\alice\AppData\tool.exe", "SN-998877 seen" } } } },
        };
        // With names masked, the machine name and owner become null and the user folder in a path
        // becomes ***. Values equal to a masked name but stored elsewhere must not change, such as
        // the GameMode flag and the Info severity.
        var names = ShareService.Mask(report, new Preferences { MaskNames = true, MaskSerials = false, MaskNetwork = false });
        Assert.Null(names.Meta.MachineName);
        Assert.Null(names.Os!.RegisteredOwner);
        Assert.Equal(@"C:\Users\***\AppData\tool.exe", names.Findings[0].Tech.Evidence[0]);
        Assert.Equal("SN-998877", names.Hardware!.System.SerialNumber);
        Assert.True(names.Gaming!.GameMode);
        Assert.Equal(Severity.Info, names.Findings[0].Severity);

        // Masking serials also replaces the serial inside evidence text, as in "*** seen". Masking
        // the network nulls the MAC and empties the IPv4 list.
        var all = ShareService.Mask(report, new Preferences { MaskNames = false, MaskSerials = true, MaskNetwork = true });
        Assert.Equal("Gaming", all.Meta.MachineName);
        Assert.Null(all.Hardware!.System.SerialNumber);
        Assert.Null(all.Storage!.Disks[0].SerialNumber);
        Assert.Equal("*** seen", all.Findings[0].Tech.Evidence[1]);
        Assert.Null(all.Network!.Adapters[0].MacAddress);
        Assert.Empty(all.Network.Adapters[0].IPv4);

        // The source report is unchanged after both calls, so Mask works on a copy.
        Assert.Equal("Gaming", report.Meta.MachineName);
        Assert.Equal("SN-998877", report.Hardware.System.SerialNumber);
        Assert.Equal("00-11-22-33-44-55", report.Network.Adapters[0].MacAddress);
        // Display splits the text into groups of four: "ABCDEFGHIJ" gives "ABCD EFGH IJ".
        Assert.Equal("ABCD EFGH IJ", ShareService.Display("ABCDEFGHIJ"));
    }

    [Fact]
    public void Preferences_keep_what_was_saved_and_fall_back_on_a_corrupt_file()
    {
        new Preferences { Theme = "dark", Language = "en", AutoShare = false, MaskSerials = true }.Save();
        var back = Preferences.Load();
        Assert.Equal("dark", back.Theme);
        Assert.Equal("en", back.Language);
        Assert.False(back.AutoShare);
        Assert.True(back.MaskSerials);

        // Overwrites the saved file with invalid JSON. Load must then return defaults: the
        // "system" theme, with sharing and name masking on.
        File.WriteAllText(Path.Combine(AppPaths.Data, "preferences.json"), "{ not json");
        var fallback = Preferences.Load();
        Assert.Equal("system", fallback.Theme);
        Assert.True(fallback.AutoShare);
        Assert.True(fallback.MaskNames);
    }
}
