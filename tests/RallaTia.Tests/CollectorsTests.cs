/*
 * Checks that the collector set matches the collect ids and that running every collector over one
 * shared report records failures without stopping the scan. It also exercises the standalone
 * readers the collectors rely on: torrent names, site patterns, KMS hosts and firewall rule lines,
 * the signature-driven crack scan, recursive folder sizes and the header of a kernel dump. Each
 * reader is called directly with hand-made input, so the expected numbers can be traced from the
 * bytes written in the test.
 */
using System.Net;
using System.Net.Sockets;
using RallaTia.Collectors;
using RallaTia.Collectors.Native;
using RallaTia.Core.Analysis;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;

namespace RallaTia.Tests;

public class CollectorsTests
{
    [Fact]
    public void There_is_one_collector_per_collect_id()
    {
        // Both sides are sorted before comparing, so the order of All() does not matter, but a
        // missing, extra or duplicated collector still makes the sequences differ.
        Assert.Equal(ModuleIds.Collect.Order(), Collectors.Collectors.All().Select(m => m.Id).Order());
        Assert.All(Collectors.Collectors.All(), m => Assert.Equal(ModuleKind.Collector, m.Kind));
    }

    [Fact]
    public async Task Collectors_record_their_failures_and_the_scan_goes_on()
    {
        // Port 0 lets the system pick a free port. The started listener completes TCP handshakes
        // from its backlog without any Accept call, which is enough for a reachability check to
        // succeed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The assigned port is only known after Start, so it is read back here to build the second
        // target.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var report = new DiagReport();
        // The first target refuses; the check must go on to the second, which answers.
        var ctx = new ScanContext(report)
        {
            Options = new Dictionary<string, string> { [ScanContext.NetTargetsOption] = $"127.0.0.1:1,127.0.0.1:{port}" },
        };
        // All collectors run in sequence against the same context, each filling its own section of
        // the report. An exception escaping any of them would end the test here, before the
        // asserts.
        foreach (var m in Collectors.Collectors.All())
            await m.RunAsync(ctx, CancellationToken.None);

        Assert.NotEmpty(report.Errors);
        // The hardware collector must report its failure as an entry in Errors rather than throw,
        // or the loop above would not have reached the later collectors.
        Assert.Contains(report.Errors, e => e.Module == "hardware");
        Assert.True(report.Network!.InternetReachable);
        Assert.NotNull(report.Thermal);
        Assert.NotNull(report.Storage);
        Assert.NotNull(report.Gaming);

        // The token is cancelled before the call, so FilesCollector must observe it and throw.
        // ThrowsAnyAsync also accepts derived types such as TaskCanceledException.
        using var cts = new CancellationTokenSource();
        cts.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => new FilesCollector().RunAsync(new ScanContext(new DiagReport()), cts.Token));
    }

    [Fact]
    public void Crack_rules_read_torrents_sites_firewall_rules_and_kms_hosts()
    {
        // In this bencoded input, "13:" announces a 13-character string and "Game.Repack-X" is
        // exactly 13 characters, so the name is read in full.
        Assert.Equal("Game.Repack-X", CrackScanner.TorrentName("d8:announce3:abc4:name13:Game.Repack-X12:piece lengthi1ee"u8.ToArray()));
        // The name declares 40 bytes but only 5 follow, so the reader returns null instead of
        // reading past the end.
        Assert.Null(CrackScanner.TorrentName("d4:name40:short"u8.ToArray()));
        // A pattern ending in a dot acts as a prefix: with the anchors added, any top-level domain
        // after "crack-site." still matches the full "crack-site.net".
        Assert.Matches("^" + CrackScanner.SitePattern("crack-site.") + "$", "crack-site.net");
        // The dot inside the name is matched literally, not as a regex wildcard, so "crackXsite"
        // must not match.
        Assert.DoesNotMatch("^" + CrackScanner.SitePattern("crack.site") + "$", "crackXsite");
        // A loopback address on port 1688 is flagged even with an empty host list.
        Assert.True(CrackScanner.IsPirateKms("127.0.0.2:1688", []));
        // Listed hosts are compared without regard to case.
        Assert.True(CrackScanner.IsPirateKms("kms.example", ["KMS.example"]));
        // A host that only shares labels with a listed one, without being equal to it, is not
        // flagged.
        Assert.False(CrackScanner.IsPirateKms("kms.corp.example", ["kms.example"]));
        // The rule line is a set of pipe-separated Key=Value fields. The App path is returned for
        // an active Block rule.
        Assert.Equal("C:\\X\\tool.exe", CrackScanner.ParseBlockedApp("v2.30|Action=Block|Active=TRUE|Dir=Out|App=C:\\X\\tool.exe|"));
        // The same rule marked Active=FALSE yields null.
        Assert.Null(CrackScanner.ParseBlockedApp("v2.30|Action=Block|Active=FALSE|App=C:\\X\\tool.exe|"));
    }

    [Fact]
    public void Crack_scan_finds_the_traces_its_signatures_describe()
    {
        // A real folder is created under the user's roaming AppData so that the {AppData}
        // placeholder in KnownFolders resolves to an existing path. The folder is not removed
        // afterwards.
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        Directory.CreateDirectory(Path.Combine(appData, "CrackTeam"));
        var report = new DiagReport
        {
            Software = new SoftwareInfo { Programs = { new InstalledProgram { Name = "Big Game - Repacked Edition" }, new InstalledProgram { Name = "Office" } } },
            Network = new NetworkInfo { HostsEntries = { "0.0.0.0 activation.vendor.example", "10.0.0.1 nas.local" } },
            Security = new SecurityInfo { Defender = { ThreatNames = { "HackTool:Win32/Keygen" }, ExclusionPaths = { @"C:\Games\Crack" } } },
        };
        // Each signature list is aimed at one part of the report built above. Office, nas.local
        // and the Absent folder match nothing, which the exact count below relies on.
        var sig = new CrackSignatures
        {
            KnownFolders = { new CrackSignatures.Item { Name = "{AppData}/CrackTeam", Label = "Crack team folder" },
                             new CrackSignatures.Item { Name = "{AppData}/Absent", Label = "absent" } },
            RepackPatterns = { "(?i)repacked" },
            ExecutedPatterns = { "(?i)^crack$" },
            DefenderPatterns = { "keygen" },
            ActivationDomains = { "activation.vendor.example" },
        };
        var found = CrackScanner.Scan(report, sig, CancellationToken.None);
        Assert.Contains(found, c => c.Kind == "game" && c.Label == "Crack team folder");
        Assert.DoesNotContain(found, c => c.Label == "absent");
        Assert.Contains(found, c => c.Kind == "repack" && c.Label.Contains("Big Game"));
        Assert.Contains(found, c => c.Kind == "hosts" && c.Label.Contains("activation.vendor.example"));
        Assert.Contains(found, c => c.Kind == "defender");
        Assert.Contains(found, c => c.Kind == "exclusion");
        // Five means exactly one hit each for game, repack, hosts, defender and exclusion, and no
        // extra hit from the other entries.
        Assert.Equal(5, found.Count);
    }

    [Fact]
    public void DirSize_adds_up_a_folder_tree()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(root, "a.bin"), new byte[1000]);
        Directory.CreateDirectory(Path.Combine(root, "sub", "deep"));
        File.WriteAllBytes(Path.Combine(root, "sub", "deep", "b.bin"), new byte[2345]);
        // The size is summed recursively through sub/deep: 1000 + 2345 = 3345 bytes.
        Assert.Equal(3345, FilesCollector.DirSize(root, CancellationToken.None));
        // A folder that does not exist gives 0 rather than an exception.
        Assert.Equal(0, FilesCollector.DirSize(Path.Combine(root, "missing"), CancellationToken.None));
    }

    [Fact]
    public void Minidump_reads_the_stop_code_of_a_kernel_dump()
    {
        var file = Path.GetTempFileName();
        // The buffer has the "PAGEDU64" signature at offset 0, a 32-bit stop code at 0x38, and
        // four 64-bit parameters at 0x40, 0x48, 0x50 and 0x58.
        var dump = new byte[0x1000];
        "PAGEDU64"u8.CopyTo(dump);
        BitConverter.TryWriteBytes(dump.AsSpan(0x38), 0x0000001Au);
        for (int i = 0; i < 4; i++) BitConverter.TryWriteBytes(dump.AsSpan(0x40 + i * 8), 0x41790UL + (ulong)i);
        File.WriteAllBytes(file, dump);
        var info = Minidump.Read(file)!;
        Assert.Equal(0x1Au, info.BugCheck);
        Assert.Equal([0x41790UL, 0x41791UL, 0x41792UL, 0x41793UL], info.Parameters);

        // Truncated to 0x30 bytes, the file ends before the stop-code offset 0x38, so Read returns
        // null.
        File.WriteAllBytes(file, dump[..0x30]);
        Assert.Null(Minidump.Read(file));
        File.Delete(file);
    }
}
