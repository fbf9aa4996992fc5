/*
 * Checks platform helpers on a host that has /bin/sh and no Windows registry or WMI. It covers
 * ProcessRunner output capture, time limit and cancellation; command-line splitting and
 * script-host and user-folder checks; the refusal to launch an unsigned file; and registry and WMI
 * wrappers that answer with null or empty results instead of throwing. It ends with how WmiRow
 * converts CIM value types.
 */
using System.Security;
using Microsoft.Win32;
using RallaTia.Core.Platform;

namespace RallaTia.Tests;

public class PlatformTests
{
    [Fact]
    public async Task ProcessRunner_captures_lines_and_exit_code_and_ends_a_process_at_its_time_limit()
    {
        var lines = new List<string>();
        // Only standard output lines reach onLine. "oops" goes to standard error, so it appears in
        // StdErr but not in the list.
        var r = await ProcessRunner.RunAsync("/bin/sh", "-c \"echo one; echo two; echo oops >&2; exit 3\"", TimeSpan.FromSeconds(20), onLine: lines.Add);
        Assert.Equal(3, r.ExitCode);
        Assert.Equal(["one", "two"], lines);
        Assert.Contains("two", r.StdOut);
        Assert.Contains("oops", r.StdErr);
        Assert.False(r.TimedOut);

        var sw = System.Diagnostics.Stopwatch.StartNew();
        // A 30 s sleep with a 300 ms limit must end with TimedOut. Finishing well under 10 s shows
        // the process was ended rather than waited for.
        var slow = await ProcessRunner.RunAsync("/bin/sleep", "30", TimeSpan.FromMilliseconds(300));
        Assert.True(slow.TimedOut);
        Assert.True(sw.Elapsed < TimeSpan.FromSeconds(10));

        // Cancelling through the token throws, instead of returning a TimedOut result.
        using var cts = new CancellationTokenSource(300);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ProcessRunner.RunAsync("/bin/sleep", "30", TimeSpan.FromSeconds(20), cts.Token));
    }

    /// <summary>
    /// The cases cover a quoted path with spaces, an unquoted path with spaces split after ".exe",
    /// a switch glued to its argument, and a name without extension split at the first space.
    /// </summary>
    [Theory]
    [InlineData("\"C:\\Program Files\\App\\app.exe\" --start /x", "C:\\Program Files\\App\\app.exe", "--start /x")]
    [InlineData("C:\\Program Files\\App\\app.exe -silent", "C:\\Program Files\\App\\app.exe", "-silent")]
    [InlineData("MsiExec.exe /X{1234}", "MsiExec.exe", "/X{1234}")]
    [InlineData("notepad readme.txt", "notepad", "readme.txt")]
    public void CommandLine_finds_the_program_and_its_arguments(string cmd, string exe, string args)
    {
        Assert.Equal(exe, CommandLine.ExtractExecutable(cmd));
        Assert.Equal(args, CommandLine.Arguments(cmd));
    }

    [Fact]
    public void CommandLine_recognises_script_hosts_and_user_folders()
    {
        // A blank command line has no executable.
        Assert.Null(CommandLine.ExtractExecutable("  "));
        Assert.True(CommandLine.IsScriptHost(@"C:\Windows\System32\WindowsPowerShell\v1.0\powershell.exe"));
        Assert.False(CommandLine.IsScriptHost(@"C:\Tools\app.exe"));
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Assert.True(CommandLine.IsInUserWritableLocation(Path.Combine(home, "x", "a.exe")));
        // Adding "other" without a separator forms a sibling path that only shares the profile's
        // prefix, and it must not count as inside the profile.
        Assert.False(CommandLine.IsInUserWritableLocation(home + "other/a.exe"));
    }

    [Fact]
    public async Task SignedLauncher_refuses_a_file_that_is_not_signed_by_the_expected_signer()
    {
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllText(file, "#!/bin/sh\necho ran\n");
            // A shell script carries no signature, so it matches no signer.
            Assert.False(SignedLauncher.IsSignedBy(file, "Microsoft Corporation"));
            // RunAsync throws SecurityException instead of starting the file.
            await Assert.ThrowsAsync<SecurityException>(() => SignedLauncher.RunAsync(file, "Microsoft Corporation", "", TimeSpan.FromSeconds(5)));
            // A missing file gives the NotFound state.
            Assert.Equal(SignatureState.NotFound, Authenticode.Check(file + ".missing").State);
        }
        finally { File.Delete(file); }
    }

    [Fact]
    public void Registry_and_wmi_give_empty_answers_where_there_is_none()
    {
        Assert.Null(Reg.Str(RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName"));
        Assert.Null(Reg.Int(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed"));
        Assert.False(Reg.KeyExists(RegistryHive.LocalMachine, "SOFTWARE"));
        Assert.Empty(Reg.SubKeys(RegistryHive.LocalMachine, "SOFTWARE"));
        Assert.Empty(Reg.Values(RegistryHive.CurrentUser, "Environment"));
        Assert.Empty(Reg.LoadedUserSids());
        // HivePrefix is a plain name mapping, so it answers even without a registry.
        Assert.Equal("HKLM", Reg.HivePrefix(RegistryHive.LocalMachine));
        Assert.Empty(Wmi.TryQuery(Wmi.Cimv2, "SELECT Name FROM Win32_Processor"));
        Assert.Null(Wmi.First(Wmi.Cimv2, "SELECT Name FROM Win32_Processor"));
    }

    [Fact]
    public void WmiRow_converts_cim_values()
    {
        // The row holds the CIM types uint, ulong, bool, ushort[] and string[].
        var row = new WmiRow { ["Count"] = (uint)7, ["Big"] = (ulong)5_000_000_000, ["Flag"] = true, ["Types"] = new ushort[] { 3, 9 }, ["Names"] = new[] { "a", "b" } };
        // The lowercase "count" finds "Count", so key lookup ignores case.
        Assert.Equal(7, row.Int("count"));
        Assert.Equal(5_000_000_000, row.Long("Big"));
        // 5,000,000,000 does not fit in an int, so Int returns null instead of overflowing.
        Assert.Null(row.Int("Big"));
        Assert.True(row.Bool("Flag"));
        // Array<int> widens the ushort elements.
        Assert.Equal([3, 9], row.Array<int>("Types"));
        Assert.Equal(["a", "b"], row.StrArray("Names"));
        // A missing array column gives an empty array, while a missing string gives null.
        Assert.Empty(row.StrArray("Missing"));
        Assert.Null(row.Str("Missing"));
    }
}
