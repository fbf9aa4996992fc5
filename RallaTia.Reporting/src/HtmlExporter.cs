using System.Net;
using System.Text;
using RallaTia.Core;
using RallaTia.Core.Config;
using RallaTia.Core.Model;

namespace RallaTia.Reporting;

/// <summary>Exports a diagnostic report as a standalone HTML5 file (embedded data + embedded UI, no network).</summary>
public static class HtmlExporter
{
    public static string Export(DiagReport report, DiagReport? previous = null)
    {
        // Break any "</" in the JSON so a string in the report cannot close this script element
        // early. "<!--" is rewritten, as a JSON escape of "<", because it can change how the browser
        // tokenizes script content.
        var data = Json.Serialize(new { report, previous })
            .Replace("</", "<\\/", StringComparison.Ordinal)
            .Replace("<!--", "\\u003C!--", StringComparison.Ordinal);
        // If the logo asset is missing, the data URI is left with an empty payload rather than
        // throwing.
        var logo = "data:image/svg+xml;base64," + Convert.ToBase64String(WebAssets.Get("logo.svg") ?? []);
        // The machine name comes from the scanned PC, so it is encoded before going into the title
        // element.
        var title = WebUtility.HtmlEncode("RallaTia — " + (report.Meta.MachineName ?? "rapport"));
        // Any language other than "en" falls back to French.
        var htmlLang = report.Meta.Language == "en" ? "en" : "fr";

        var sb = new StringBuilder();
        sb.Append("<!doctype html>\n<html lang=\"").Append(htmlLang).Append("\" data-source=\"embedded\">\n<head>\n<meta charset=\"utf-8\">\n")
          .Append("<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">\n<meta name=\"color-scheme\" content=\"light dark\">\n")
          .Append("<title>").Append(title).Append("</title>\n")
          .Append("<link rel=\"icon\" href=\"").Append(logo).Append("\">\n")
          .Append("<style>\n").Append(WebAssets.Text("app.css")).Append("\n</style>\n</head>\n<body>\n<div id=\"app\"></div>\n")
          .Append("<span id=\"dd-logo\" hidden data-src=\"").Append(logo).Append("\"></span>\n")
          .Append("<script type=\"application/json\" id=\"dd-data\">").Append(data).Append("</script>\n")
          .Append("<script type=\"application/json\" id=\"dd-img\">").Append(EmbeddedImages(report)).Append("</script>\n")
          .Append("<script>\n").Append(WebAssets.Text("i18n.js")).Append("\n</script>\n")
          .Append("<script>\n").Append(WebAssets.Text("qr.js")).Append("\n</script>\n")
          .Append("<script>\n").Append(WebAssets.Text("app.js")).Append("\n</script>\n</body>\n</html>\n");
        return sb.ToString();
    }

    /// <summary>Component pictures (WebP) of the report as data: URIs.</summary>
    private static string EmbeddedImages(DiagReport report)
    {
        var d = new Dictionary<string, string>();
        // Each distinct slug is embedded once, even when several cards share a picture. Cards
        // without an image are skipped.
        foreach (var slug in (report.Hardware?.Cards ?? []).Select(c => c.Image).OfType<string>().Distinct())
        {
            var b = HardwareImageStore.TryRead(slug);
            // Pictures that cannot be read are left out, so the page must cope with a slug that
            // has no entry.
            if (b != null) d[slug] = "data:image/webp;base64," + Convert.ToBase64String(b);
        }
        return Json.Serialize(d);
    }
}
