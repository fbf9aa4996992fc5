namespace RallaTia.Core.Analysis;

/// <summary>
/// A string with its translation: a French and an English value, both required.
/// </summary>
public sealed record Localized(string Fr, string En)
{
    /// <summary>Byte count humanized in both locales (decimal comma in French).</summary>
    public static Localized Bytes(long? bytes) => new(FormatBytes(bytes, "fr"), FormatBytes(bytes, "en"));

    /// <summary>
    /// B/KB/MB/GB/TB in the given locale. The two locales use different unit
    /// tables (o/Ko/Mo ≡ B/KB/MB), so a size is formatted once per locale.
    /// </summary>
    public static string FormatBytes(long? bytes, string lang)
    {
        // Null shows as "?" in both locales.
        if (bytes is null) return "?";
        var units = lang == "fr" ? new[] { "o", "Ko", "Mo", "Go", "To" } : new[] { "B", "KB", "MB", "GB", "TB" };
        double v = bytes.Value;
        int i = 0;
        // Divides by 1024 until below 1024 or the unit is TB, e.g. 1536 → 1.5 KB / "1,5 Ko".
        // Beyond that it stays in TB: 2 PiB → "2048 TB".
        while (v >= 1024 && i < units.Length - 1) { v /= 1024; i++; }
        var culture = lang == "fr"
            ? System.Globalization.CultureInfo.GetCultureInfo("fr-FR")
            : System.Globalization.CultureInfo.InvariantCulture;
        // Bytes show as a whole number. Larger units show at most one decimal, with trailing zeros
        // dropped: 1048576 → "1 MB".
        return v.ToString(i == 0 ? "0" : "0.#", culture) + " " + units[i];
    }

    /// <summary>The locale's string; unknown locales follow the French default, like Loc does.</summary>
    public string Get(string lang) => lang == "en" ? En : Fr;
}
