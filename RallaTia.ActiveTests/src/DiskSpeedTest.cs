/*
 * Measures sequential and random throughput of each fixed local volume and writes one
 * DiskSpeedResult per volume into the report's active-test section. RunAsync matches each drive
 * letter to a disk from the storage report and skips external, virtual or nearly full volumes. It
 * runs Measure on a worker task, with one thread for disks reported as HDD and four otherwise.
 * Measure creates a preallocated temporary file and keeps that handle open through four timed
 * phases, each run by Run on dedicated threads with their own handles. The file is deleted when
 * the creating handle closes.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;

namespace RallaTia.ActiveTests;

public sealed class DiskSpeedTest : IScanModule
{
    private const long FileSize = 1024L * 1024 * 1024;
    private const int SeqBlock = 1024 * 1024;
    private const int RandBlock = 4096;
    private const int Workers = 4;
    private const FileOptions NoBuffering = (FileOptions)0x20000000;
    private static readonly TimeSpan RandDuration = TimeSpan.FromSeconds(5);

    public string Id => ModuleIds.DiskSpeed;
    public ModuleKind Kind => ModuleKind.Analysis;
    public TimeSpan Estimate => TimeSpan.FromSeconds(40);

    public async Task RunAsync(ScanContext ctx, CancellationToken ct)
    {
        ctx.Report.Tests ??= new ActiveTestsInfo();
        var results = ctx.Report.Tests.DiskSpeed;
        // Results are added before the skip checks, so skipped volumes still appear in the report
        // with an Error.
        var volumes = DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed).ToList();
        int done = 0;
        foreach (var drive in volumes)
        {
            ct.ThrowIfCancellationRequested();
            string letter = drive.Name.TrimEnd('\\');
            var disk = DiskFor(ctx.Report, letter);
            var r = new DiskSpeedResult { Volume = letter, DiskModel = disk?.Model,
                Kind = disk is null ? null : $"{disk.BusType} {disk.MediaType}".Trim() };
            results.Add(r);
            if (disk?.BusType is "USB" or "File Backed Virtual" or "Virtual")
            {
                r.Error = "disque externe ou virtuel : ignoré";
                continue;
            }
            // 5L << 30 is 5,368,709,120 bytes, which leaves headroom above the 1 GiB test file.
            if (drive.AvailableFreeSpace < 5L << 30)
            {
                r.Error = "moins de 5 Go libres : ignoré";
                continue;
            }
            r.ExpectedSeqReadMBps = Expected(disk);
            // done only advances for volumes that get measured, so skipped volumes hold the
            // fraction back rather than pushing it forward.
            ctx.Status(Id, $"Vitesse du disque {letter}", done++ / (double)volumes.Count);
            string path = Path.Combine(drive.RootDirectory.FullName, $"RallaTia-speedtest-{Environment.ProcessId}.tmp");
            bool hdd = string.Equals(disk?.MediaType, "HDD", StringComparison.OrdinalIgnoreCase);
            try
            {
                await Task.Run(() => Measure(path, r, hdd ? 1 : Workers, ct), ct);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex) { r.Error = ex.Message; }
        }
    }

    private static DiskInfo? DiskFor(DiagReport report, string letter)
    {
        // The WMI filter wants the bare letter, so "C:" becomes "C". A volume with no partition
        // row, or a report without storage data, yields null.
        var row = Wmi.TryQuery(@"root\Microsoft\Windows\Storage",
            $"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='{letter.TrimEnd(':')}'").FirstOrDefault();
        int? n = row?.Int("DiskNumber");
        return n is null ? null : report.Storage?.Disks.FirstOrDefault(d => d.Number == n);
    }

    /// <summary>Référence théorique en ~MB/s (direct I/O, sans cache côté OS).</summary>
    public static double? Expected(DiskInfo? d) => d switch
    {
        null => null,
        { MediaType: "HDD" } => 120,
        { BusType: "NVMe" } nvme => (nvme.LinkCurrent?.Contains("PCIe ", StringComparison.Ordinal) == true
            ? nvme.LinkCurrent.Split(' ')[1] : null) switch
        {
            "5.0" => 8000, "4.0" => 4500, "3.0" => 2500, "2.0" => 1200,
            _ => 1500,
        },
        { MediaType: "SSD" } or { BusType: "SATA" } => d.MediaType == "SSD" ? 450 : 120,
        _ => null,
    };

    /// <summary>
    /// The creating handle preallocates size bytes and shares read, write and delete access so each
    /// worker in Run can open the same file. The sequential write runs before the reads, so the
    /// reads fetch data that was just written. For example, 1 GiB written in 2.0 s gives
    /// 1073.741824 / 2.0, about 537 MB/s.
    /// </summary>
    public static unsafe void Measure(string path, DiskSpeedResult r, int workers, CancellationToken ct, long size = FileSize)
    {
        using (File.OpenHandle(path, FileMode.Create, FileAccess.ReadWrite, FileShare.Read | FileShare.Write | FileShare.Delete,
            NoBuffering | FileOptions.WriteThrough | FileOptions.DeleteOnClose, size))
        {
            r.SeqWriteMBps = Math.Round((size / 1e6) / Run(path, workers, ct, (h, buf, k) => Sequential(h, buf, k, workers, size, write: true, ct)).TotalSeconds);
            r.SeqReadMBps = Math.Round((size / 1e6) / Run(path, workers, ct, (h, buf, k) => Sequential(h, buf, k, workers, size, write: false, ct)).TotalSeconds);
            long ops = 0;
            // Each worker adds its own operation count. IOPS divides the sum by Run's elapsed
            // time, which also includes thread start-up and handle opening. For example, 200,000
            // operations over 5.0 s gives 40,000.
            var d = Run(path, workers, ct, (h, buf, _) => Interlocked.Add(ref ops, Random4K(h, buf, size, write: false, ct)));
            r.RandReadIops = Math.Round(ops / d.TotalSeconds);
            ops = 0;
            d = Run(path, workers, ct, (h, buf, _) => Interlocked.Add(ref ops, Random4K(h, buf, size, write: true, ct)));
            r.RandWriteIops = Math.Round(ops / d.TotalSeconds);
        }
    }

    private static unsafe TimeSpan Run(string path, int workers, CancellationToken ct,
        Action<Microsoft.Win32.SafeHandles.SafeFileHandle, nint, int> work)
    {
        var errors = new List<Exception>();
        var sw = Stopwatch.StartNew();
        var threads = Enumerable.Range(0, workers).Select(k => new Thread(() =>
        {
            // Every buffer address, transfer length and file offset stays a multiple of 4096
            // bytes. The buffer is filled with random bytes so the writes do not carry constant
            // data.
            void* buf = NativeMemory.AlignedAlloc(SeqBlock, RandBlock);
            try
            {
                Random.Shared.NextBytes(new Span<byte>(buf, SeqBlock));
                using var h = File.OpenHandle(path, FileMode.Open, FileAccess.ReadWrite,
                    FileShare.Read | FileShare.Write | FileShare.Delete, NoBuffering | FileOptions.WriteThrough, 0);
                work(h, (nint)buf, k);
            }
            catch (Exception ex) { lock (errors) errors.Add(ex); }
            finally { NativeMemory.AlignedFree(buf); }
        }) { IsBackground = true }).ToList();
        threads.ForEach(x => x.Start());
        threads.ForEach(x => x.Join());
        // Cancellation is checked after all threads have joined and takes precedence over worker
        // errors. Only the first collected error is rethrown.
        ct.ThrowIfCancellationRequested();
        if (errors.Count > 0) throw errors[0];
        return sw.Elapsed;
    }

    private static unsafe void Sequential(Microsoft.Win32.SafeHandles.SafeFileHandle h, nint buf, int k, int n,
        long size, bool write, CancellationToken ct)
    {
        // Blocks are striped across the workers. With n = 4 and 1,024 blocks of 1 MiB, worker 1
        // handles blocks 1, 5, 9 … 1021, so each worker does 256 blocks.
        for (long i = k; i < size / SeqBlock; i += n)
        {
            ct.ThrowIfCancellationRequested();
            if (write) RandomAccess.Write(h, new ReadOnlySpan<byte>((void*)buf, SeqBlock), i * SeqBlock);
            else RandomAccess.Read(h, new Span<byte>((void*)buf, SeqBlock), i * SeqBlock);
        }
    }

    private static unsafe long Random4K(Microsoft.Win32.SafeHandles.SafeFileHandle h, nint buf, long size, bool write, CancellationToken ct)
    {
        long ops = 0;
        var rnd = new Random();
        long blocks = size / RandBlock;
        var sw = Stopwatch.StartNew();
        // Cancellation only ends the loop. Run throws for it once the threads have joined.
        while (sw.Elapsed < RandDuration && !ct.IsCancellationRequested)
        {
            // Offsets are 4 KiB-aligned and drawn uniformly from the size / 4096 blocks, which is
            // 262,144 for the default size.
            long off = rnd.NextInt64(blocks) * RandBlock;
            if (write) RandomAccess.Write(h, new ReadOnlySpan<byte>((void*)buf, RandBlock), off);
            else RandomAccess.Read(h, new Span<byte>((void*)buf, RandBlock), off);
            ops++;
        }
        return ops;
    }
}
