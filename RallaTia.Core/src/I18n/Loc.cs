using System.ComponentModel;
using System.Globalization;
using System.Text.Json;

namespace RallaTia.Core.I18n;

/// <summary>
/// Localized strings. A missing key falls back to French (the source of truth),
/// then to the key itself — never crashes, never shows an empty label.
/// </summary>
public sealed class Loc : INotifyPropertyChanged
{
    public static Loc Instance { get; } = new();
    public string Language { get; private set; } = "fr";

    private Dictionary<string, string> _strings = new();
    private Dictionary<string, string> _fallback = new();

    /// <summary>Raised for the indexer and <see cref="Language"/> when the language changes.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    private Loc()
    {
        // French is loaded once, before the first SetLanguage, so every language can fall back to
        // it.
        _fallback = Load("fr");
        // Any UI culture other than French starts in English.
        SetLanguage(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "fr" ? "fr" : "en");
    }

    /// <summary>
    /// Lookup order is the current language, then French, then the key itself. A missing key
    /// therefore shows its own name, never an empty label.
    /// </summary>
    public string this[string key] => _strings.TryGetValue(key, out var v) || _fallback.TryGetValue(key, out v) ? v : key;

    /// <summary>Looks up a key and formats it with the current culture when arguments are given.</summary>
    public static string T(string key, params object[] args) =>
        args.Length == 0 ? Instance[key] : string.Format(CultureInfo.CurrentCulture, Instance[key], args);

    public void SetLanguage(string lang)
    {
        // Any value other than "en" selects French, e.g. "de" → "fr".
        Language = lang == "en" ? "en" : "fr";
        _strings = Load(Language);
        // "Item[]" notifies bindings on the indexer, so every bound label re-reads its text.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Language)));
    }

    private static Dictionary<string, string> Load(string lang)
    {
        using var s = typeof(Loc).Assembly.GetManifestResourceStream($"RallaTia.Core.i18n.{lang}.json");
        // A missing resource or a JSON null yields an empty table, and lookups then fall through
        // to the fallback.
        return s != null ? JsonSerializer.Deserialize<Dictionary<string, string>>(s) ?? new() : new();
    }
}
