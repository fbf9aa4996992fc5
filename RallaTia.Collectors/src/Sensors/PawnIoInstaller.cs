using RallaTia.Core.Platform;

namespace RallaTia.Collectors.Sensors;

/// <summary>
/// Instalater PawnIO‑a (izvor senzora temperature).
///
/// PawnIO je digitalno‑potpisani kernel modul. Umjesto ugrađivanja:
///   · preuzmi službeni signirani setup s GitHuba,
///   · PROVJERI potpis i da je potpisnik namazso.eu,
///   · pokreni nenadzirano (-install -silent) pa pitaj senzorski sloj je li modul sad prisutan.
/// </summary>
public static class PawnIoInstaller
{
    public const string DownloadUrl = "https://github.com/namazso/PawnIO.Setup/releases/latest/download/PawnIO_setup.exe";
    public const string ExpectedSigner = "namazso.eu";

    /// <summary>Tok instalacije. <paramref name="progress"/> prima oznaku svakog koraka ("download" / "verify" /
    /// "install").</summary>
    public static async Task<PawnIoInstallResult> EnsureInstalledAsync(IProgress<string>? progress, CancellationToken ct)
    {
        // Skips the download entirely when the sensor layer already sees the module.
        if (SensorHub.PawnIoInstalled()) return PawnIoInstallResult.AlreadyInstalled;

        string file = Path.Combine(Path.GetTempPath(), "RallaTia", "PawnIO_setup.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        // Download errors become DownloadFailed, but once ct is cancelled the exception propagates
        // to the caller instead.
        try
        {
            progress?.Report("download");
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(3) };
            http.DefaultRequestHeaders.UserAgent.Add(new System.Net.Http.Headers.ProductInfoHeaderValue("RallaTia", "1.0"));
            var data = await http.GetByteArrayAsync(DownloadUrl, ct);
            await File.WriteAllBytesAsync(file, data, ct);
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return PawnIoInstallResult.DownloadFailed;
        }

        try
        {
            progress?.Report("verify");
            if (!SignedLauncher.IsSignedBy(file, ExpectedSigner))
                return PawnIoInstallResult.BadSignature;
            progress?.Report("install");
            ProcessResult res;
            try
            {
                res = await SignedLauncher.RunAsync(file, ExpectedSigner, "-install -silent",
                    TimeSpan.FromMinutes(5), ct);
            }
            catch (System.Security.SecurityException) { return PawnIoInstallResult.BadSignature; }
            // 3010 is the Windows "success, reboot required" code; it is tested first so it is not
            // treated as a failure.
            if (res.ExitCode == 3010) return PawnIoInstallResult.InstalledRebootRequired;
            if (res.ExitCode != 0 && !SensorHub.PawnIoInstalled())
                return PawnIoInstallResult.InstallFailed;
            // A nonzero exit code still counts as Ok if the module is now present.
            return SensorHub.PawnIoInstalled() ? PawnIoInstallResult.Ok : PawnIoInstallResult.InstallFailed;
        }
        finally
        {
            // Runs on every exit after download, including a bad signature.
            try { File.Delete(file); } catch { /* nije ključno */ }
        }
    }
}

/// <summary>Ishod instalacije PawnIO‑a.</summary>
public enum PawnIoInstallResult { AlreadyInstalled, Ok, InstalledRebootRequired, DownloadFailed, BadSignature, InstallFailed }
