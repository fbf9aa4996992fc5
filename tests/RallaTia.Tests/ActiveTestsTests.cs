/*
 * Runs the active tests against the local machine and checks their measurements. The disk
 * measurement uses a small file in a fresh folder under the test output. The network test pings
 * and resolves the loopback address. The speed test runs against the loopback SpeedTestServer. The
 * sfc integrity check is expected to end as failed in this environment.
 */
using RallaTia.ActiveTests;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;

namespace RallaTia.Tests;

public class ActiveTestsTests
{
    [Fact]
    public void Disk_speed_is_measured_on_a_small_file()
    {
        var dir = Directory.CreateDirectory(Path.Combine(AppContext.BaseDirectory, "disk-" + Guid.NewGuid().ToString("N"))).FullName;
        var r = new DiskSpeedResult { Volume = dir };
        // 16L << 20 is 16,777,216 bytes, a 16 MiB file that keeps the run short.
        DiskSpeedTest.Measure(Path.Combine(dir, "speed.tmp"), r, 2, CancellationToken.None, 16L << 20);
        Assert.True(r.SeqWriteMBps > 0);
        Assert.True(r.SeqReadMBps > 0);
        Assert.True(r.RandReadIops > 0);
        Assert.True(r.RandWriteIops > 0);
        // The measurement must delete its temporary file; only the empty folder remains.
        Assert.Empty(Directory.GetFiles(dir));
        // Expected speeds depend on bus and link: an NVMe disk on PCIe 4.0 x4 maps to 4500, a SATA
        // hard disk to 120.
        Assert.Equal(4500, DiskSpeedTest.Expected(new DiskInfo { BusType = "NVMe", LinkCurrent = "PCIe 4.0 x4" }));
        Assert.Equal(120, DiskSpeedTest.Expected(new DiskInfo { MediaType = "HDD", BusType = "SATA" }));
    }

    [Fact]
    public async Task Network_test_pings_and_resolves_the_targets_of_the_option()
    {
        var report = new DiagReport();
        var ctx = new ScanContext(report) { Options = new Dictionary<string, string> { [ScanContext.NetTargetsOption] = "127.0.0.1" } };
        await new NetworkTest().RunAsync(ctx, CancellationToken.None);
        var ping = Assert.Single(report.Tests!.Network!.Pings);
        Assert.Equal("127.0.0.1", ping.Target);
        // Twenty pings are expected per target, all answered on loopback, hence 0 % loss.
        Assert.Equal(20, ping.Sent);
        Assert.Equal(20, ping.Received);
        Assert.Equal(0, ping.LossPercent);
        Assert.True(Assert.Single(report.Tests.Network.Dns).Ok);
    }

    [Fact]
    public async Task Speed_test_measures_against_the_stand_in_server()
    {
        // The server listens on a free loopback port for the test's duration; its BaseUrl becomes
        // the speed-test option.
        using var server = new SpeedTestServer.SpeedTestServer();
        var report = new DiagReport();
        var ctx = new ScanContext(report) { Options = new Dictionary<string, string> { [ScanContext.SpeedTestOption] = server.BaseUrl } };
        await new SpeedTest().RunAsync(ctx, CancellationToken.None);
        var speed = report.Tests!.Network!.Speed!;
        Assert.Null(speed.Error);
        Assert.True(speed.LatencyMs >= 0);
        Assert.True(speed.DownloadMbps > 0);
        Assert.True(speed.UploadMbps > 0);
    }

    [Fact]
    public async Task Integrity_checks_need_elevation_and_report_a_tool_that_cannot_run()
    {
        var report = new DiagReport();
        await IntegrityTest.Sfc().RunAsync(new ScanContext(report), CancellationToken.None);
        var sfc = report.Tests!.Sfc!;
        // Here either the process is not elevated, or sfc.exe does not exist: both are "failed".
        Assert.Equal("failed", sfc.Outcome);
        Assert.False(string.IsNullOrEmpty(sfc.Detail));
        // Only the sfc module ran, so no DISM result exists.
        Assert.Null(report.Tests.Dism);
    }
}
