/*
 * Talks to the RallaTia server over HTTPS with optional SPKI pinning. For upload, levels, rules
 * and update checks, a fresh random nonce goes into the query string, and the reply passes through
 * Open. Open checks the envelope signature, the echoed nonce and the timestamp age before
 * returning any data. Rules payloads, hardware catalogs, images and update executables then get
 * their own checks before they are installed or returned: base64 and signature, size caps, the
 * release-key signature, or size plus SHA-256. Updater swaps the running executable for the
 * downloaded RallaTia.new.exe by renaming it and relaunches, and CleanupOld removes the leftover
 * RallaTia.old.exe on a later run.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RallaTia.Core;
using RallaTia.Core.Analysis;
using RallaTia.Core.Config;
using RallaTia.Core.Crypto;
using RallaTia.Core.Model;

namespace RallaTia.Net;

/// <summary>Un écart à la politique de sécurité — la réponse ou le serveur sont rejetés.</summary>
public sealed class SecurityException : Exception
{
    public SecurityException(string message) : base(message) { }
}

/// <summary>
/// Data returned inside the signed upload response.
/// </summary>
public sealed class UploadResult
{
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
}

/// <summary>Client des API signées RallaTia (upload, règles, mises à jour).</summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// Three-part version of the entry assembly, for example 1.4.2, or 1.0.0 when no version is
    /// found. It is sent as the User-Agent and upload header, and compared against the remote
    /// version in CheckUpdateAsync.
    /// </summary>
    public static string ToolVersion =>
        System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.0.0";

    private readonly HttpClient _http;

    public ApiClient()
    {
        // Construction fails outright in builds without a server, so callers must check
        // BuildConfig.OnlineEnabled or catch this.
        if (!BuildConfig.OnlineEnabled)
            throw new InvalidOperationException("Serveur non configuré dans cette version.");

        // Pooled connections are recycled every two minutes so DNS changes are picked up.
        // Compressed responses are decoded transparently, and certificate checks go through
        // ValidateCertificate.
        var handler = new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(2),
            AutomaticDecompression = DecompressionMethods.All,
            SslOptions = new System.Net.Security.SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = ValidateCertificate,
            },
        };
        // Trimming and re-adding the slash guarantees exactly one trailing slash, so relative
        // paths such as api/rules.php are appended to the base path instead of replacing its last
        // segment.
        _http = new HttpClient(handler) { BaseAddress = new Uri(BuildConfig.ServerBaseUrl.TrimEnd('/') + "/") };
        _http.Timeout = TimeSpan.FromSeconds(60);
        // Garde-fou de taille pour les réponses des API côté client.
        _http.MaxResponseContentBufferSize = 16L * 1024 * 1024;
        _http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("RallaTia", ToolVersion));
    }

    // Épinglage de certificat (SPKI) en plus de la validation TLS système.
    private static bool ValidateCertificate(object sender, System.Security.Cryptography.X509Certificates.X509Certificate? cert,
        System.Security.Cryptography.X509Certificates.X509Chain? chain, System.Net.Security.SslPolicyErrors errors)
    {
        // Any system TLS error rejects the connection before pins are considered, so pinning only
        // narrows what the system already accepts.
        if (errors != System.Net.Security.SslPolicyErrors.None || cert is null) return false;
        if (BuildConfig.PinnedSpkiSha256.Length == 0) return true; // épinglage non configuré
        // Every certificate of the built chain is hashed, so pinning the leaf, an intermediate or
        // the root is enough. Without a chain, only the leaf is tested.
        var certs = chain?.ChainElements.Select(e => e.Certificate).ToList() ?? new List<System.Security.Cryptography.X509Certificates.X509Certificate2> { new(cert) };
        foreach (var c2 in certs)
        {
            // Pin format is Base64 of the SHA-256 of the DER SubjectPublicKeyInfo.
            string spki = Convert.ToBase64String(SHA256.HashData(c2.PublicKey.ExportSubjectPublicKeyInfo()));
            if (BuildConfig.PinnedSpkiSha256.Contains(spki)) return true;
        }
        return false;
    }

    /// <summary>
    /// 16 random bytes become 32 lowercase hex characters, which need no URL escaping.
    /// </summary>
    private static string NewNonce() =>
        Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    /// <summary>Vérifie la signature, le nonce (anti-rejeu) et la fraîcheur, puis renvoie les données.</summary>
    private static T Open<T>(string body, string nonce)
    {
        // Order matters: the signature is verified before any field is trusted, then the nonce,
        // then the age. Only then is the Ok flag read, so server error messages are shown only
        // from authenticated responses.
        SignedEnvelope? env;
        // Any parse failure is reported as a SecurityException rather than a JSON error.
        try { env = JsonSerializer.Deserialize<SignedEnvelope>(body, Json.Options); }
        catch { throw new SecurityException("Réponse du serveur illisible."); }
        if (env is null || !Signatures.Verify(env, BuildConfig.ServerPublicKey))
            throw new SecurityException("Signature de la réponse invalide : réponse rejetée.");

        var wrapped = env.Open<ServerResponse<T>>() ?? throw new SecurityException("Contenu signé vide.");
        // A missing nonce becomes an empty array and therefore fails the comparison.
        byte[] got = Encoding.ASCII.GetBytes(wrapped.Nonce ?? "");
        byte[] expected = Encoding.ASCII.GetBytes(nonce);
        // Comparaison à temps constant même si les tailles diffèrent (pas de raccourci).
        if (!CryptographicOperations.FixedTimeEquals(got, expected))
            throw new SecurityException("Réponse rejouée ou détournée (nonce différent).");
        // Duration() makes the age absolute, so a timestamp 10 minutes in the future counts as 10
        // minutes old and is bounded as well.
        var age = (DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(wrapped.Ts)).Duration();
        if (age > BuildConfig.MaxResponseAge)
            throw new SecurityException("Réponse trop ancienne (horloge ou rejeu).");
        if (!wrapped.Ok) throw new InvalidOperationException(wrapped.Error ?? "Erreur du serveur");
        // Data can still be null for reference types, which is why GetLevelsAsync coalesces the
        // result.
        return wrapped.Data!;
    }

    /// <summary>Envoie le rapport masqué, compressé en gzip, et renvoie son identifiant et son adresse.</summary>
    public async Task<UploadResult> UploadAsync(DiagReport maskedReport, bool notifyDiscord, CancellationToken ct, bool showInPublicFeed = false)
    {
        string nonce = NewNonce();
        byte[] raw = Encoding.UTF8.GetBytes(Json.Serialize(maskedReport, false));
        using var ms = new MemoryStream();
        // The gzip stream is disposed before ms.ToArray() so its final block and trailer are
        // written. leaveOpen keeps ms readable afterwards.
        await using (var gz = new GZipStream(ms, CompressionLevel.Optimal, leaveOpen: true))
            await gz.WriteAsync(raw, ct);
        using var content = new ByteArrayContent(ms.ToArray());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        // Declares the body as gzip-encoded JSON so the server can decompress it.
        content.Headers.ContentEncoding.Add("gzip");
        using var req = new HttpRequestMessage(HttpMethod.Post,
            $"api/upload.php?nonce={nonce}&discord={(notifyDiscord ? 1 : 0)}&public={(showInPublicFeed ? 1 : 0)}")
        {
            Content = content,
        };
        req.Headers.Add("X-RallaTia-Version", ToolVersion);
        using var res = await _http.SendAsync(req, ct);
        return Open<UploadResult>(await res.Content.ReadAsStringAsync(ct), nonce);
    }

    public sealed class LevelRow
    {
        public string Metric { get; set; } = "";
        public double? Median { get; set; }
        public int Count { get; set; }
        public string Hardware { get; set; } = "";
    }

    /// <summary>Compare les mesures du rapport à la référentielle (même matériel, échantillon suffisant).</summary>
    public async Task<List<PerformanceLevel>> GetLevelsAsync(DiagReport report, CancellationToken ct)
    {
        var stress = report.Stress;
        // Without stress results no request is made.
        if (stress is null) return new List<PerformanceLevel>();
        string cpu = report.Hardware?.Cpu.Name ?? "";
        // Prefers the first non-integrated GPU, then the first GPU of any kind, then an empty
        // string.
        string gpu = report.Hardware?.Gpus.Where(g => !g.IsIntegrated).Select(g => g.Name).FirstOrDefault()
            ?? report.Hardware?.Gpus.FirstOrDefault()?.Name ?? "";

        // Mesures à comparer : celles que le serveur connaît.
        var wanted = new Dictionary<string, (string Hardware, double? Value)>();
        // Only completed phases count; a later phase with the same key overwrites an earlier one.
        foreach (var p in stress.Phases.Where(p => p.Outcome == "completed"))
        {
            // GPU phases use the key from StressInfo.MetricKey, their AvgFps and the GPU name. CPU
            // and RAM phases use their id, their Score and the CPU name.
            if (p.Id is "gpu" or "gpu-bench") wanted[StressInfo.MetricKey(p)] = (gpu, p.AvgFps);
            else if (p.Id is "cpu-single" or "cpu-multi" or "ram") wanted[p.Id] = (cpu, p.Score);
        }

        string nonce = NewNonce();
        string cpuEsc = Uri.EscapeDataString(cpu), gpuEsc = Uri.EscapeDataString(gpu);
        // GPU metric keys are joined with commas and escaped as one value, so the commas travel as
        // %2C.
        string gms = string.Join(",", wanted.Keys.Where(k => k.StartsWith("gpu", StringComparison.Ordinal)));
        string url = $"api/levels.php?nonce={nonce}&v={stress.BenchVersion}&cpu={cpuEsc}&gpu={gpuEsc}&gm={Uri.EscapeDataString(gms)}";
        var rows = Open<List<LevelRow>>(await _http.GetStringAsync(url, ct), nonce) ?? new List<LevelRow>();

        var result = new List<PerformanceLevel>();
        foreach (var (metric, (hw, value)) in wanted)
        {
            // Skips null, zero, negative and NaN values, since NaN > 0 is false.
            if (value is not > 0) continue;
            var r = rows.FirstOrDefault(x => x.Metric == metric);
            result.Add(new PerformanceLevel
            {
                Metric = metric,
                Hardware = hw,
                Value = value.Value,
                Median = r?.Median,
                Count = r?.Count ?? 0,
                // Le classement n'est fiable qu'à partir d'un minimum d'envois
                Percent = r?.Median is > 0 && r.Count >= 3
                    ? (int)Math.Round(value.Value / r.Median.Value * 100) : null,
            });
        }
        return result;
    }

    public sealed class RulesPayload
    {
        public string Version { get; set; } = "";
        public string Rules { get; set; } = "";
        public string RulesSig { get; set; } = "";
    }

    /// <summary>Récupère le dernier manifeste de règles signé et l'installe s'il est plus récent.</summary>
    public async Task<bool> UpdateRulesAsync(CancellationToken ct = default)
    {
        string nonce = NewNonce();
        string json = await _http.GetStringAsync("api/rules.php?nonce=" + nonce, ct);
        var signed = Open<RulesPayload>(json, nonce);
        // An empty Rules field means nothing to install, so false is returned without touching the
        // current rules.
        if (string.IsNullOrEmpty(signed.Rules)) return false; // serveur sans règles signées
        // Invalid base64 throws FormatException to the caller.
        byte[] raw = Convert.FromBase64String(signed.Rules);
        return RulesProvider.TryInstall(raw, signed.RulesSig);
    }

    /// <summary>
    /// Met à jour le catalogue d'images matériel référencé par les règles courantes.
    /// </summary>
    public async Task EnsureHardwareCatalogAsync(CancellationToken ct = default)
    {
        var rules = RulesProvider.Current;
        string file = rules.HardwareImages.Catalog;
        // No download when the catalog name fails validation or the catalog is already available
        // for these rules.
        if (!HardwareCatalog.ValidName(file) || HardwareCatalog.Available(rules)) return;
        using var resp = await _http.GetAsync("img/hw/" + file, HttpCompletionOption.ResponseHeadersRead, ct);
        // A missing Content-Length compares as false and passes here; the real length is checked
        // after reading.
        if (!resp.IsSuccessStatusCode || resp.Content.Headers.ContentLength > HardwareCatalog.MaxBytes) return;
        byte[] data = await resp.Content.ReadAsByteArrayAsync(ct);
        if (data.Length > HardwareCatalog.MaxBytes) return;
        HardwareCatalog.Install(rules, data);
    }

    /// <summary>Télécharge les images matériel attendues par les cartes du rapport et absentes en local.</summary>
    public async Task FetchHardwareImagesAsync(DiagReport report, CancellationToken ct)
    {
        // Only images referenced by cards, with a valid name, a known expected hash and no local
        // copy, are fetched. Distinct avoids fetching the same file twice.
        var wanted = (report.Hardware?.Cards ?? new List<ComponentCard>()).Select(c => c.Image).OfType<string>()
            .Distinct().Where(f => HardwareImageStore.ValidName(f)
                && HardwareImageStore.ExpectedHash(f) != null && !HardwareImageStore.Has(f)).ToList();
        foreach (string file in wanted)
        {
            try
            {
                using var resp = await _http.GetAsync("img/hw/" + file, HttpCompletionOption.ResponseHeadersRead, ct);
                if (!resp.IsSuccessStatusCode || resp.Content.Headers.ContentLength > HardwareImageStore.MaxBytes) continue;
                await using var stream = await resp.Content.ReadAsStreamAsync(ct);
                using var buffer = new MemoryStream();
                // Reading in 16 KiB chunks keeps memory near MaxBytes + 16 KiB even when the
                // server sends no length.
                var chunk = new byte[16 * 1024];
                int k;
                while ((k = await stream.ReadAsync(chunk, ct)) > 0)
                {
                    buffer.Write(chunk, 0, k);
                    if (buffer.Length > HardwareImageStore.MaxBytes) break; // garde-fou de taille
                }
                // An oversized body is dropped silently and the loop moves on to the next file.
                if (buffer.Length <= HardwareImageStore.MaxBytes)
                    HardwareImageStore.Write(file, buffer.ToArray());
            }
            catch (HttpRequestException) { /* hors ligne */ }
        }
    }

    public sealed class UpdatePayload
    {
        public string Manifest { get; set; } = "";
        public string ManifestSig { get; set; } = "";
    }

    /// <summary>Renvoie le manifeste de la version en ligne si elle est plus récente (rien si non configuré).</summary>
    public async Task<ReleaseManifest?> CheckUpdateAsync(CancellationToken ct = default)
    {
        // Builds with updates disabled never contact the server.
        if (!BuildConfig.UpdatesEnabled) return null;
        string nonce = NewNonce();
        string json = await _http.GetStringAsync("api/update.php?nonce=" + nonce, ct);
        var signed = Open<UpdatePayload>(json, nonce);
        if (string.IsNullOrEmpty(signed.Manifest)) return null;
        byte[] manifestBytes = Convert.FromBase64String(signed.Manifest);
        // Signature vérifiée sur les octets EXACTS du manifeste intégré à la réponse
        if (!Signatures.VerifyFile(manifestBytes, signed.ManifestSig, BuildConfig.ReleasePublicKey))
            throw new SecurityException("Manifeste de mise à jour non signé par la clé de publication.");
        // The manifest is parsed from the same bytes the signature covered.
        var m = JsonSerializer.Deserialize<ReleaseManifest>(manifestBytes, Json.Options);
        // For example, remote 1.5.0 against local 1.4.2 returns the manifest. An equal, older or
        // unparsable version returns null.
        return m is not null && Version.TryParse(m.Version, out var remote)
               && Version.TryParse(ToolVersion, out var local) && remote > local ? m : null;
    }

    /// <summary>Télécharge l'exécutable, vérifie taille + SHA-256 contre le manifeste signé.</summary>
    public async Task<string> DownloadUpdateAsync(ReleaseManifest m, IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // L'URL vient du manifeste signé : on n'accepte que le même hôte que l'API.
        var exeUri = new Uri(_http.BaseAddress!, m.ExeUrl);
        // A relative ExeUrl resolves against the API base address. Only the host is compared, not
        // the scheme or port.
        if (exeUri.Host != _http.BaseAddress!.Host)
            throw new SecurityException("L'exécutable doit venir du serveur RallaTia.");
        // Fixed file name beside the current executable, later handed to Updater.ApplyAndRestart.
        string target = Path.Combine(AppPaths.ExeDirectory, "RallaTia.new.exe");
        using (var res = await _http.GetAsync(exeUri, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            res.EnsureSuccessStatusCode();
            await using var src = await res.Content.ReadAsStreamAsync(ct);
            // File.Create truncates any RallaTia.new.exe left by an earlier attempt.
            await using var dst = File.Create(target);
            var buf = new byte[81920];
            long done = 0;
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                done += n;
                // Progress is a 0–1 fraction, skipped when Size is 0 to avoid dividing by zero.
                if (m.Size > 0) progress?.Report((double)done / m.Size);
                // Allows 1 KiB of slack while streaming; the exact size is enforced after
                // download.
                if (done > m.Size + 1024) throw new SecurityException("Fichier plus gros que prévu.");
            }
        }
        // The file is reopened after the write stream is disposed, so the hash covers the fully
        // flushed content.
        await using var fs = File.OpenRead(target);
        if (fs.Length != m.Size || !Signatures.Sha256Hex(fs).Equals(m.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The handle is closed first because an open file cannot be deleted on Windows.
            fs.Close(); File.Delete(target);
            throw new SecurityException("Empreinte SHA-256 incorrecte : mise à jour rejetée.");
        }
        return target;
    }

    public void Dispose() => _http.Dispose();
}

/// <summary>Opérations sur le fichier exécutable (auto-remplacement).</summary>
public static class Updater
{
    /// <summary>Remplace l'exe en cours d'exécution par newExe, puis redémarre l'application.</summary>
    public static void ApplyAndRestart(string newExe)
    {
        string cur = Environment.ProcessPath
                     ?? throw new InvalidOperationException();
        string oldPath = Path.Combine(Path.GetDirectoryName(cur)!, "RallaTia.old.exe");
        // File.Move does not overwrite, so a leftover RallaTia.old.exe must go first.
        if (File.Exists(oldPath)) File.Delete(oldPath);
        File.Move(cur, oldPath); // Windows autorise le renommage d'un exe en cours d'exécution
        // The new build takes the original path, so the relaunch and existing shortcuts use the
        // usual location.
        File.Move(newExe, cur);
        // The new instance starts before this process exits, so the old file may still be locked;
        // CleanupOld tolerates that on the next run.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(cur) { UseShellExecute = true });
        Environment.Exit(0);
    }

    /// <summary>Supprime l'ancien exécutable laissé par une mise à jour précédente.</summary>
    public static void CleanupOld()
    {
        try
        {
            string old = Path.Combine(AppPaths.ExeDirectory, "RallaTia.old.exe");
            if (File.Exists(old)) File.Delete(old);
        }
        catch { /* l'ancien exe peut encore être verrouillé juste après un redémarrage */ }
    }
}
