using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using RallaTia.Core.Analysis;

namespace RallaTia.Core.Config;

/// <summary>
/// A hardware catalog bound to the SHA-256 pinned by the rule bundle. The
/// downloaded file is used when it matches that hash, otherwise the embedded
/// catalog when it matches; anything else is rejected.
/// </summary>
public static partial class HardwareCatalog
{
    /// <summary>
    /// Serializes the check, load and store of _loaded.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Keyed by the pinned hash, so a bundle pinning a different hash forces a reload. The default
    /// (null, null) never matches, because Sha256 is non-null on that path.
    /// </summary>
    private static (string Sha, List<HardwareImage> Items) _loaded;

    /// <summary>Catalogs bound to a client are small; cap memory and disk exposure.</summary>
    public const int MaxBytes = 16 * 1024 * 1024;

    /// <summary>File names are built into paths, so only the expected pattern is accepted.</summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^catalog-[0-9a-f]{8}\.json$")]
    private static partial System.Text.RegularExpressions.Regex FileNameRegex();
    /// <summary>
    /// The anchored pattern admits only "catalog-" plus 8 lower-case hex digits. This excludes
    /// separators and upper case, e.g. "catalog-ABCDEF12.json" fails.
    /// </summary>
    public static bool ValidName(string? file) => file != null && FileNameRegex().IsMatch(file);

    public static string Folder => Path.Combine(AppPaths.Root, "cache", "hw");

    /// <summary>Downloaded catalog first; falls back to the catalog in the embedded bundle.</summary>
    public static IReadOnlyList<HardwareImage> Items(RuleCatalog rules)
    {
        var cfg = rules.HardwareImages;
        // Inline items, no pinned hash or an invalid name: the bundle's own list is returned,
        // possibly empty, and nothing is read.
        if (cfg.Items.Count > 0 || cfg.Sha256 == null || !ValidName(cfg.Catalog)) return cfg.Items;   // legacy bundle / unbound
        lock (Gate)
        {
            if (_loaded.Sha == cfg.Sha256) return _loaded.Items;
            // The downloaded file is tried first, then the embedded resource, and each is accepted
            // only if its hash matches.
            var data = Read(Path.Combine(Folder, cfg.Catalog), cfg.Sha256) ?? Embedded(cfg.Sha256);
            // Nothing is cached on failure, so the next call tries again.
            if (data == null) return Array.Empty<HardwareImage>();
            // A JSON null becomes an empty list.
            var items = JsonSerializer.Deserialize<List<HardwareImage>>(data, Json.Options) ?? new();
            _loaded = (cfg.Sha256, items);
            return items;
        }
    }

    /// <summary>False when this build's rule bundle expects a catalog that is absent or does not match its hash.</summary>
    public static bool Available(RuleCatalog rules)
    {
        var cfg = rules.HardwareImages;
        // Same conditions as Items, but it reads and hashes on every call and caches nothing.
        return cfg.Items.Count > 0 || cfg.Sha256 == null || !ValidName(cfg.Catalog)
            || Read(Path.Combine(Folder, cfg.Catalog), cfg.Sha256) != null
            || Embedded(cfg.Sha256) != null;
    }

    /// <summary>Install downloaded bytes, refusing anything that does not hash to this client's rules manifest.</summary>
    public static bool Install(RuleCatalog rules, byte[] data)
    {
        var cfg = rules.HardwareImages;
        // Name, size (at most 16 MiB = 16777216 bytes) and hash are all checked before anything
        // touches the disk.
        if (!ValidName(cfg.Catalog) || cfg.Sha256 == null || data.Length > MaxBytes || !Matches(data, cfg.Sha256)) return false;
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, cfg.Catalog);
        // Writing to a unique temp file and then renaming it means readers never see a partial
        // catalog, and concurrent installs never share a temp name.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(tmp, data);
        // _loaded needs no reset. It is keyed by hash, and equal hashes mean equal content.
        File.Move(tmp, path, overwrite: true);
        return true;
    }

    /// <summary>
    /// The pinned hash may be upper case. The computed one is always lower case.
    /// </summary>
    private static bool Matches(byte[] data, string sha) =>
        Convert.ToHexStringLower(SHA256.HashData(data)) == sha.ToLowerInvariant();

    // Refuse oversized or reparse-point files before reading them whole.
    private static byte[]? Read(string path, string sha)
    {
        try
        {
            var fi = new FileInfo(path);
            // Size and link checks come before ReadAllBytes, so an oversized file or a reparse
            // point is never read.
            if (!fi.Exists || fi.Length > MaxBytes || fi.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
            var data = File.ReadAllBytes(path);
            return Matches(data, sha) ? data : null;
        }
        catch { return null; }
    }

    private static byte[]? Embedded(string sha)
    {
        using var s = typeof(HardwareCatalog).Assembly.GetManifestResourceStream("RallaTia.Core.hwcatalog.json");
        if (s == null) return null;
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        var data = ms.ToArray();
        return Matches(data, sha) ? data : null;
    }
}

/// <summary>
/// Downloadable hardware images. Every file is SHA-256-checked against the
/// hardware catalog and only ever served by its exact stored name — no
/// user-provided path reaches the filesystem. Missing or mismatched images
/// are reported as unavailable.
/// </summary>
public static partial class HardwareImageStore
{
    /// <summary>
    /// 512 KiB = 524288 bytes.
    /// </summary>
    public const int MaxBytes = 512 * 1024;

    /// <summary>
    /// A lower-case hyphenated slug, 8 hex digits and ".webp", e.g. "cpu-fan-0a1b2c3d.webp".
    /// Separators and upper case are rejected.
    /// </summary>
    [System.Text.RegularExpressions.GeneratedRegex(@"^[a-z0-9]+(?:-[a-z0-9]+)*-[0-9a-f]{8}\.webp$")]
    private static partial System.Text.RegularExpressions.Regex FileNameRegex();

    /// <summary>
    /// This shares the catalog's folder. The two name patterns cannot both match one file.
    /// </summary>
    public static string Folder => HardwareCatalog.Folder;
    public static bool ValidName(string? file) => file != null && FileNameRegex().IsMatch(file);

    /// <summary>Expected SHA-256 of a stored image name (null = unknown name).</summary>
    public static string? ExpectedHash(string file) =>
        HardwareCatalog.Items(RulesProvider.Current).FirstOrDefault(i => i.File == file)?.Sha256;

    public static bool Verify(string file, ReadOnlySpan<byte> data)
    {
        // The 32-byte minimum keeps the header slices below in range, since they need 12 bytes.
        if (!ValidName(file) || data.Length is < 32 or > MaxBytes) return false;
        // "RIFF" sits at 0–3 and "WEBP" at 8–11, with the chunk size between them. This cheap
        // check runs before hashing.
        if (!data[..4].SequenceEqual("RIFF"u8) || !data.Slice(8, 4).SequenceEqual("WEBP"u8)) return false;
        // An unknown name yields null and is rejected. The lookup may load the catalog from disk
        // under its lock.
        var expected = ExpectedHash(file);
        return expected != null && Convert.ToHexStringLower(SHA256.HashData(data)) == expected.ToLowerInvariant();
    }

    /// <summary>Verified image bytes from the local cache, or null.</summary>
    public static byte[]? TryRead(string file)
    {
        if (!ValidName(file)) return null;
        var path = Path.Combine(Folder, file);
        try
        {
            var fi = new FileInfo(path);
            if (!fi.Exists || fi.Length > MaxBytes || fi.Attributes.HasFlag(FileAttributes.ReparsePoint)) return null;
            var data = File.ReadAllBytes(path);
            // Name, header and hash are re-checked on every read, so a cached file changed on disk
            // is refused.
            return Verify(file, data) ? data : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Reads and hashes the whole file on each call.
    /// </summary>
    public static bool Has(string file) => TryRead(file) != null;

    public static bool Write(string file, byte[] data)
    {
        if (!Verify(file, data)) return false;
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, file);
        // Temp file then rename, so a partially written image is never visible under its final
        // name.
        var tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(tmp, data);
        File.Move(tmp, path, overwrite: true);
        return true;
    }
}
