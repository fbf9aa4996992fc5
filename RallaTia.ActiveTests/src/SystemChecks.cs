/*
 * Runs Windows integrity tools and the WinSAT assessment as active tests and records each verdict
 * in the report's ActiveTestsInfo. IntegrityTest is one class set up by three factories, which fix
 * the executable, its arguments, the output encoding, the time estimate, how an exit code maps to
 * an outcome, and which property of ActiveTestsInfo receives the result. Its RunAsync attaches the
 * result before doing any work, checks for elevation, runs the tool with a timeout of three times
 * the estimate, and keeps the last lines of output as detail. WinSatTest runs the assessment and
 * then reads its scores back through WMI.
 */
using System.Text;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;

namespace RallaTia.ActiveTests;

/// <summary>
/// Read-only integrity checks of Windows: sfc /verifyonly, DISM /ScanHealth and chkdsk /scan,
/// each run with ProcessRunner and judged by its exit code.
/// </summary>
public sealed class IntegrityTest : IScanModule
{
    /// <summary>
    /// Executable name and argument string, passed unchanged to ProcessRunner.
    /// </summary>
    private readonly string _exe, _args;
    /// <summary>
    /// Encoding used to decode the tool's output; null leaves the choice to ProcessRunner.
    /// </summary>
    private readonly Encoding? _encoding;
    /// <summary>
    /// Maps a process exit code to the outcome string stored on the result.
    /// </summary>
    private readonly Func<int, string> _outcome;
    /// <summary>
    /// Assigns the result to its own property of ActiveTestsInfo, so the three tests never
    /// overwrite each other.
    /// </summary>
    private readonly Action<ActiveTestsInfo, IntegrityResult> _store;

    private IntegrityTest(string id, string exe, string args, Encoding? encoding, TimeSpan estimate,
        Func<int, string> outcome, Action<ActiveTestsInfo, IntegrityResult> store)
    {
        Id = id; _exe = exe; _args = args; _encoding = encoding; Estimate = estimate; _outcome = outcome; _store = store;
    }

    /// <summary>sfc writes UTF-16; any exit code but 0 means it found violations.</summary>
    public static IntegrityTest Sfc() => new(ModuleIds.Sfc, "sfc.exe", "/verifyonly", Encoding.Unicode, TimeSpan.FromMinutes(8),
        c => c == 0 ? "ok" : "corrupt", (t, r) => t.Sfc = r);

    /// <summary>
    /// No encoding is given for DISM, so ProcessRunner's default decoding applies.
    /// </summary>
    public static IntegrityTest Dism() => new(ModuleIds.Dism, "dism.exe", "/Online /Cleanup-Image /ScanHealth", null, TimeSpan.FromMinutes(5),
        c => c == 0 ? "ok" : "corrupt", (t, r) => t.Dism = r);

    /// <summary>chkdsk: 0 clean, 1 errors found and fixed, 2 clean-up done, 3 errors left.</summary>
    public static IntegrityTest Chkdsk() => new(ModuleIds.Chkdsk, "chkdsk.exe", Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\') + " /scan",
        null, TimeSpan.FromMinutes(3), c => c switch { 0 or 2 => "ok", 1 => "repaired", _ => "corrupt" }, (t, r) => t.Chkdsk = r);

    /// <summary>
    /// Set by the factory from ModuleIds, which is what ScanService uses to order and select
    /// modules.
    /// </summary>
    public string Id { get; }
    public ModuleKind Kind => ModuleKind.ActiveTest;
    public TimeSpan Estimate { get; }

    /// <summary>
    /// Every outcome is written to the result object that is already attached to the report; only
    /// cancellation leaves through an exception.
    /// </summary>
    public async Task RunAsync(ScanContext ctx, CancellationToken ct)
    {
        // Creates the shared ActiveTestsInfo on first use, so whichever active test runs first
        // sets it up.
        var tests = ctx.Report.Tests ??= new ActiveTestsInfo();
        var result = new IntegrityResult();
        // The result is attached before the checks, so even an early return leaves an entry in the
        // report.
        _store(tests, result);
        // These tools refuse to run without elevation; that is no verdict on the system.
        if (!Environment.IsPrivilegedProcess)
        {
            // Without elevation the outcome is "failed" and ExitCode stays unset.
            result.Outcome = "failed";
            result.Detail = "droits administrateur requis";
            return;
        }
        // Reports the tool name at 0.1 of this module's progress.
        ctx.Status(Id, _exe, 0.1);
        try
        {
            // The timeout is three times the estimate, so sfc gets 24 minutes, DISM 15 and chkdsk
            // 9.
            var r = await ProcessRunner.RunAsync(ProcessRunner.Sys(_exe), _args, Estimate * 3, ct, _encoding, null, true);
            // A timed-out run has no meaningful exit code, so ExitCode stays null and the outcome
            // is "failed".
            result.ExitCode = r.TimedOut ? null : r.ExitCode;
            result.Outcome = r.TimedOut ? "failed" : _outcome(r.ExitCode);
            // Detail keeps at most the last 10 non-empty trimmed lines; output of "a\n\n b \r\n"
            // gives "a\nb".
            result.Detail = string.Join('\n', r.StdOut.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).TakeLast(10));
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // Other exceptions, such as a failure to start the process, become a "failed" outcome
            // whose detail is the message; cancellation was rethrown just above.
            result.Outcome = "failed";
            result.Detail = e.Message;
        }
    }
}

/// <summary>WinSAT: runs the formal assessment, then reads its scores from Win32_WinSAT.</summary>
public sealed class WinSatTest : IScanModule
{
    public string Id => ModuleIds.WinSat;
    public ModuleKind Kind => ModuleKind.ActiveTest;
    /// <summary>
    /// The estimate covers the assessment only; RunAsync lets the process run for up to 10 minutes.
    /// </summary>
    public TimeSpan Estimate => TimeSpan.FromMinutes(3);

    public async Task RunAsync(ScanContext ctx, CancellationToken ct)
    {
        var tests = ctx.Report.Tests ??= new ActiveTestsInfo();
        ctx.Status(Id, "winsat formal", 0.1);
        // The process result is discarded, so a failed or timed-out assessment is noticed only
        // when the WMI read below returns nothing.
        await ProcessRunner.RunAsync(ProcessRunner.Sys("winsat.exe"), "formal", TimeSpan.FromMinutes(10), ct, null, null, true);
        // Reads the first Win32_WinSAT row; these scores may come from an earlier assessment if
        // this run wrote none.
        var row = Wmi.First(Wmi.Cimv2, "SELECT CPUScore, MemoryScore, GraphicsScore, D3DScore, DiskScore FROM Win32_WinSAT");
        // With no row, tests.WinSat keeps whatever value it had, while the ActiveTestsInfo created
        // above stays in the report.
        if (row is null) return;
        tests.WinSat = new WinSatInfo
        {
            Cpu = row.Dbl("CPUScore"), Memory = row.Dbl("MemoryScore"), Graphics = row.Dbl("GraphicsScore"),
            Gaming = row.Dbl("D3DScore"), Disk = row.Dbl("DiskScore"),
        };
    }
}
