using System.Text.RegularExpressions;

namespace RallaTia.Core.Platform;

/// <summary>Reads the program out of a command line, as Windows would run it.</summary>
public static partial class CommandLine
{
    [GeneratedRegex(@"^(.*?\.(exe|com|bat|cmd|scr|pif))(?=\s|$)", RegexOptions.IgnoreCase)]
    private static partial Regex UnquotedProgram();

    /// <summary>
    /// The quoted program, else the text up to the first ".exe" (or .com, .bat, .cmd, .scr, .pif)
    /// that ends a word, else the first word; environment variables are expanded.
    /// </summary>
    public static string? ExtractExecutable(string? cmd)
    {
        var (exe, _) = Split(cmd);
        return exe is null ? null : Environment.ExpandEnvironmentVariables(exe);
    }

    /// <summary>What follows the program in the command line.</summary>
    public static string Arguments(string cmd) => Split(cmd).Args;

    private static (string? Exe, string Args) Split(string? cmd)
    {
        var s = cmd?.Trim();
        if (string.IsNullOrEmpty(s)) return (null, "");
        if (s[0] == '"')
        {
            int end = s.IndexOf('"', 1);
            return end < 0 ? (s[1..], "") : (s[1..end], s[(end + 1)..].Trim());
        }
        var m = UnquotedProgram().Match(s);
        if (m.Success) return (m.Groups[1].Value, s[m.Length..].Trim());
        int sp = s.IndexOf(' ');
        return sp < 0 ? (s, "") : (s[..sp], s[(sp + 1)..].Trim());
    }

    private static readonly HashSet<string> ScriptHosts = new(StringComparer.OrdinalIgnoreCase)
    { "powershell.exe", "pwsh.exe", "wscript.exe", "cscript.exe", "mshta.exe", "cmd.exe", "rundll32.exe", "regsvr32.exe" };

    /// <summary>True for the programs that run a script or a DLL named in their arguments.</summary>
    public static bool IsScriptHost(string? exe) => exe != null && ScriptHosts.Contains(Path.GetFileName(exe.Replace('\\', '/')));

    /// <summary>True under the user's profile, the public profile or the temp folder.</summary>
    public static bool IsInUserWritableLocation(string? exe)
    {
        if (string.IsNullOrEmpty(exe)) return false;
        var roots = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetEnvironmentVariable("PUBLIC"),
            Path.GetTempPath(),
        };
        return roots.Select(r => r?.TrimEnd('\\', '/')).Any(r => !string.IsNullOrEmpty(r) && exe.Length > r.Length
            && exe.StartsWith(r, StringComparison.OrdinalIgnoreCase) && exe[r.Length] is '\\' or '/');
    }
}
