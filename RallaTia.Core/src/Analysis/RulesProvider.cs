using RallaTia.Core.Config;
using RallaTia.Core.Crypto;

namespace RallaTia.Core.Analysis;

/// <summary>
/// The rules pack in force: the last pack installed from the server, kept in the data folder
/// with its signature and verified again on load, else the pack embedded in Core.
/// </summary>
public static class RulesProvider
{
    private static readonly object Gate = new();
    private static RuleCatalog? _current;

    private static string PackPath => Path.Combine(AppPaths.Data, "rules.json");
    private static string SigPath => Path.Combine(AppPaths.Data, "rules.sig");

    public static RuleCatalog Current
    {
        get
        {
            lock (Gate) return _current ??= Stored() ?? Embedded();
        }
    }

    /// <summary>Installs a pack whose signature verifies with the server key; false leaves the current pack.</summary>
    public static bool TryInstall(byte[] raw, string sigBase64)
    {
        if (!Signatures.VerifyFile(raw, sigBase64, BuildConfig.ServerPublicKey)) return false;
        RuleCatalog? pack;
        try { pack = Parse(raw); } catch { return false; }
        if (pack is null) return false;
        lock (Gate)
        {
            try
            {
                File.WriteAllBytes(PackPath, raw);
                File.WriteAllText(SigPath, sigBase64);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            _current = pack;
        }
        return true;
    }

    private static RuleCatalog? Stored()
    {
        try
        {
            if (!File.Exists(PackPath) || !File.Exists(SigPath)) return null;
            var raw = File.ReadAllBytes(PackPath);
            return Signatures.VerifyFile(raw, File.ReadAllText(SigPath).Trim(), BuildConfig.ServerPublicKey) ? Parse(raw) : null;
        }
        catch { return null; }
    }

    private static RuleCatalog Embedded()
    {
        using var s = typeof(RulesProvider).Assembly.GetManifestResourceStream("RallaTia.Core.rules.json")
            ?? throw new InvalidOperationException("RallaTia.Core.rules.json is not embedded");
        using var ms = new MemoryStream();
        s.CopyTo(ms);
        return Parse(ms.ToArray()) ?? new RuleCatalog();
    }

    private static RuleCatalog? Parse(byte[] raw) =>
        System.Text.Json.JsonSerializer.Deserialize<RuleCatalog>(raw, Json.Options);
}
