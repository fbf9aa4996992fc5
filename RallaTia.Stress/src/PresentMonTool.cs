using System.Security.Cryptography;
using System.Text.RegularExpressions;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Config;
using RallaTia.Core.Platform;

namespace RallaTia.Stress;

/// <summary>
/// Intel PresentMon measures presented frames from the GPU side : the only source of
/// a true frame rate. It is a single x64 executable, so it is downloaded once from
/// the Intel repository and cached rather than bundled.
/// </summary>
public static class PresentMonTool
{
    public const string Signer = "Intel Corporation";

    public static string CachedPath => Path.Combine(AppPaths.Data, "outils", "PresentMon.exe");

    public static async Task<string> EnsureAsync(CancellationToken ct)
    {
        string target = CachedPath;
        // A cached copy is reused only while it still carries the Intel signature. Otherwise it is
        // downloaded again.
        if (File.Exists(target) && IsIntel(target)) return target;
        // Signer-checked before it is ever run : an unverified download is deleted.
        Directory.CreateDirectory(Path.GetDirectoryName(target)!);
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };
        // The GitHub API rejects requests that carry no User-Agent.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("RallaTia");
        string releases = await http.GetStringAsync("https://api.github.com/repos/GameTechDev/PresentMon/releases/latest", ct);
        using var doc = System.Text.Json.JsonDocument.Parse(releases);
        // The x64 executable, release builds only.
        string url = doc.RootElement.GetProperty("assets").EnumerateArray()
            .Select(a => a.GetProperty("browser_download_url").GetString())
            .FirstOrDefault(u => u is not null && Regex.IsMatch(u, @"/PresentMon-[\d.]+-x64\.exe$", RegexOptions.IgnoreCase))
            ?? throw new InvalidOperationException("PresentMon : version introuvable");
        // The pattern checks only the end of the link, so this prefix confines the download to the
        // project's own release path.
        if (!url.StartsWith("https://github.com/GameTechDev/PresentMon/releases/download/", StringComparison.Ordinal))
            throw new InvalidOperationException("PresentMon : adresse inattendue");
        // A unique name in the target directory keeps a partial or unverified file away from the
        // cached path, and the move stays on one volume.
        string temp = Path.Combine(Path.GetDirectoryName(target)!, $"PresentMon-{Guid.NewGuid():N}.tmp.exe");
        await File.WriteAllBytesAsync(temp, await http.GetByteArrayAsync(url, ct), ct);
        if (!IsIntel(temp))
        {
            File.Delete(temp);
            throw new InvalidOperationException("PresentMon : signature Intel invalide, fichier supprimé");
        }
        // Overwrite replaces a cached copy that failed the signature check.
        File.Move(temp, target, overwrite: true);
        return target;
    }

    private static bool IsIntel(string path) => SignedLauncher.IsSignedBy(path, Signer);
}
