/*
 * Serves the web dashboard's files from resources embedded in the assembly under "web/", reading
 * each one once and keeping its bytes in a case-insensitive dictionary guarded by a lock; Text
 * decodes them as UTF-8 and ContentType picks the MIME type from the extension.
 */
using System.Reflection;

namespace RallaTia.Reporting;

/// <summary>
/// Fichiers du tableau de bord web (HTML/CSS/JS), embarqués comme ressources de l'assembly.
/// Caché en mémoire, thread-safe.
/// </summary>
public static class WebAssets
{
    static readonly Dictionary<string, byte[]> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static byte[]? Get(string name)
    {
        name = name.TrimStart('/');
        // A request for "/" trims to an empty name, so it serves index.html.
        if (name.Length == 0) name = "index.html";
        lock (Cache)
        {
            if (Cache.TryGetValue(name, out var hit)) return hit;
            using var stream = typeof(WebAssets).Assembly.GetManifestResourceStream("web/" + name);
            // Missing resources return null and are not cached, so each later call searches again.
            if (stream is null) return null;
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return Cache[name] = ms.ToArray();
        }
    }

    /// <summary>
    /// Throws rather than returning null when the resource is absent.
    /// </summary>
    public static string Text(string name) =>
        System.Text.Encoding.UTF8.GetString(Get(name) ?? throw new FileNotFoundException(name));

    /// <summary>
    /// Extensions are lower-cased first, so ".CSS" matches; anything unlisted falls back to
    /// octet-stream.
    /// </summary>
    public static string ContentType(string name) => Path.GetExtension(name).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".json" => "application/json; charset=utf-8",
        ".png" => "image/png",
        ".ico" => "image/x-icon",
        _ => "application/octet-stream"
    };
}
