using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RallaTia.Core;

/// <summary>
/// One JSON policy for report files, page data and the server protocol: camelCase names,
/// case-insensitive reading, enums as camelCase strings ("critical").
/// </summary>
public static class Json
{
    public static JsonSerializerOptions Options { get; } = Create(false);
    private static readonly JsonSerializerOptions Indented = Create(true);

    private static JsonSerializerOptions Create(bool indented) => new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = indented,
        // Readable accents in saved files; HtmlExporter breaks "</" itself before inlining.
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    public static string Serialize(object? value, bool indented = false) =>
        JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), indented ? Indented : Options);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
}
