/*
 * Runs external programs in two ways and waits for them. ProcessRunner starts a process with
 * redirected output and reads stdout line by line, handing each line to an optional callback,
 * while stderr is read whole in parallel. It waits under one token that fires either on the
 * caller's cancellation or when the time limit runs out, and tells the two apart afterwards.
 * JobProcess puts the started process in a Windows job object and polls until the first process
 * has exited and the job counts no active process, so children it started are waited for too.
 * ProcessResult carries the captured text and the exit code.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace RallaTia.Core.Platform;

/// <summary>
/// ExitCode is -1 and TimedOut is true when the limit ran out; both text fields are empty strings
/// rather than null when nothing was read.
/// </summary>
public sealed class ProcessResult
{
    public int ExitCode { get; init; }
    public string StdOut { get; init; } = "";
    public string StdErr { get; init; } = "";
    public bool TimedOut { get; init; }
}

/// <summary>Runs a program with its output captured, a time limit and cancellation.</summary>
public static class ProcessRunner
{
    /// <summary>Full path of a program in System32, so a same-named file elsewhere is never run.</summary>
    public static string Sys(string exe) => Path.Combine(Environment.SystemDirectory, exe);

    /// <summary>
    /// Starts the program before the first await, so a caller holding the file can release it
    /// once this returns. A time-out kills the process tree and sets TimedOut; cancellation kills
    /// it and throws OperationCanceledException.
    /// </summary>
    public static Task<ProcessResult> RunAsync(string exe, string args, TimeSpan timeout, CancellationToken ct = default,
        Encoding? encoding = null, Action<string>? onLine = null, bool noConsole = false)
    {
        // UseShellExecute must be false for the three streams to be redirected. A null encoding
        // leaves the platform default for both streams.
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = noConsole,
            StandardOutputEncoding = encoding,
            StandardErrorEncoding = encoding,
        };
        // Start runs synchronously, before WaitAsync reaches its first await, so the process
        // already exists when the returned task is handed back.
        var p = Process.Start(psi) ?? throw new InvalidOperationException("Process not started: " + exe);
        return WaitAsync(p, timeout, ct, onLine);
    }

    /// <summary>
    /// Owns p from here on and disposes it when the result is built, including on the cancellation
    /// path.
    /// </summary>
    private static async Task<ProcessResult> WaitAsync(Process p, TimeSpan timeout, CancellationToken ct, Action<string>? onLine)
    {
        using (p)
        {
            var output = new StringBuilder();
            // Stderr is read concurrently with stdout, because a child that fills one redirected
            // pipe while nobody reads it blocks and never exits.
            var errors = p.StandardError.ReadToEndAsync(CancellationToken.None);
            // Appends happen on this pool thread while the final ToString happens on the waiting
            // thread, hence the lock on output. onLine runs on this thread too.
            var reading = Task.Run(async () =>
            {
                string? line;
                while ((line = await p.StandardOutput.ReadLineAsync()) != null)
                {
                    lock (output) output.AppendLine(line);
                    onLine?.Invoke(line);
                }
            }, CancellationToken.None);
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limit.CancelAfter(timeout);
            bool timedOut = false;
            try { await p.WaitForExitAsync(limit.Token); }
            catch (OperationCanceledException)
            {
                // Errors from Kill are ignored, for example when the process ended between the
                // token firing and the kill.
                try { p.Kill(entireProcessTree: true); } catch { }
                // Only the caller's own cancellation propagates; if ct is not cancelled, the
                // linked token fired because of the time limit.
                ct.ThrowIfCancellationRequested();
                timedOut = true;
            }
            // The readers end only when the pipes close, which may be later than the exit. The 5 s
            // bound keeps the result from waiting on them, at the cost of possibly truncated
            // output.
            await Task.WhenAny(Task.WhenAll(reading, errors), Task.Delay(5000, CancellationToken.None));
            string stdout;
            lock (output) stdout = output.ToString();
            return new ProcessResult
            {
                ExitCode = timedOut ? -1 : p.ExitCode,
                StdOut = stdout,
                StdErr = errors.IsCompletedSuccessfully ? errors.Result : "",
                TimedOut = timedOut,
            };
        }
    }
}

/// <summary>Runs a command line in a job object and waits until every process it started has ended.</summary>
public static class JobProcess
{
    /// <summary>The first process's exit code, or null when the tree outlived the time limit.</summary>
    public static async Task<int?> RunAndWaitTreeAsync(string commandLine, TimeSpan timeout, CancellationToken ct)
    {
        string exe = CommandLine.ExtractExecutable(commandLine) ?? throw new ArgumentException("No program in the command line", nameof(commandLine));
        string args = CommandLine.Arguments(commandLine);
        using var job = new Job();
        using var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false })
            ?? throw new InvalidOperationException("Process not started: " + exe);
        // Children that the process starts after this assignment belong to the job, and those are
        // what ActiveProcesses counts.
        job.Add(p);
        var sw = Stopwatch.StartNew();
        while (sw.Elapsed < timeout)
        {
            ct.ThrowIfCancellationRequested();
            // Exit alone would miss children still running. If the job query fails,
            // ActiveProcesses gives 0 and only HasExited decides.
            if (p.HasExited && job.ActiveProcesses() == 0) return p.ExitCode;
            // A cancellation during the 500 ms pause throws from the delay itself.
            await Task.Delay(500, ct);
        }
        // Nothing here kills the processes that outlived the limit; the job handle is only closed
        // when disposed.
        return null;
    }

    private sealed class Job : IDisposable
    {
        /// <summary>
        /// An unnamed job with default security. The handle is IntPtr.Zero if creation fails, which
        /// Dispose checks.
        /// </summary>
        private readonly IntPtr _handle = CreateJobObject(IntPtr.Zero, null);

        public void Add(Process p) => AssignProcessToJobObject(_handle, p.Handle);

        public uint ActiveProcesses()
        {
            var info = new BasicAccounting();
            // Information class 1 is the basic accounting class, matching BasicAccounting.
            return QueryInformationJobObject(_handle, 1, ref info, (uint)Marshal.SizeOf<BasicAccounting>(), IntPtr.Zero)
                ? info.ActiveProcesses : 0;
        }

        public void Dispose() { if (_handle != IntPtr.Zero) CloseHandle(_handle); }
    }

    /// <summary>
    /// The field order and sizes mirror the Win32 basic accounting structure, so ActiveProcesses
    /// lands at its offset. Reordering or retyping a field breaks the query.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct BasicAccounting
    {
        public long TotalUserTime, TotalKernelTime, ThisPeriodTotalUserTime, ThisPeriodTotalKernelTime;
        public uint TotalPageFaultCount, TotalProcesses, ActiveProcesses, TotalTerminatedProcesses;
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attrs, string? name);
    [DllImport("kernel32.dll")] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
    [DllImport("kernel32.dll")] private static extern bool QueryInformationJobObject(IntPtr job, int cls, ref BasicAccounting info, uint len, IntPtr ret);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
}
