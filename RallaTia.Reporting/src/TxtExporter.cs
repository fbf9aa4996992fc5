using System.Text.RegularExpressions;

namespace RallaTia.Reporting;

/// <summary>Exports a diagnostic report as plain text (Markdown without the syntax).</summary>
public static class TxtExporter
{
    public static string Export(Core.Model.DiagReport r, string lang = "fr")
    {
        // "**" is stripped before the single-asterisk pattern, so a line like "**x**" is not
        // reduced to "*x*".
        var lines = MarkdownExporter.Export(r, lang).Replace("\r", "").Split('\n')
            .Select(l => Regex.Replace(Regex.Replace(Regex.Replace(l, "^#{1,6}\\s*", "").Replace("**", "").Replace("`", ""), "^\\*(.*)\\*$", "$1"), "^>\\s?", ""));
        // Joined with CRLF; stray "\r" was removed before splitting.
        return string.Join("\r\n", lines);
    }
}
