using System.Text.RegularExpressions;
using RallaTia.Core;
using RallaTia.Core.Config;
using RallaTia.Core.Model;

namespace RallaTia.Reporting;

/// <summary>
/// Rapports d'audit sauvegardés — format ouvert multi-fichiers :
/// • rapport.json — le fichier canonique, lisible et réimportable ;
/// • rapport.html — la restitution HTML, comparée au rapport précédent du même appareil ;
/// • rapport.md — la restitution Markdown, pour les outils de documentation et les
/// dépôts Git ;
/// • rapport.txt — la version texte pur, lisible partout ;
/// • rapport.pdf — non produit à la sauvegarde.
/// Un partage ajoute partage.json.
/// </summary>
public static class ReportStore
{
    public const string JsonName = "rapport.json";
    public const string HtmlName = "rapport.html";
    public const string MarkdownName = "rapport.md";
    public const string PdfName = "rapport.pdf";
    public const string TxtName = "rapport.txt";
    public const string ShareName = "partage.json";

    public static string Save(DiagReport report)
    {
        // A missing machine name becomes "PC", and every character other than a letter, digit,
        // underscore or hyphen becomes "_", so "Bureau PC.1" gives "Bureau_PC_1".
        var safeName = Regex.Replace(report.Meta.MachineName ?? "PC", @"[^\w\-]", "_");
        // The folder name is the local time to the second plus the machine name, so two saves of
        // one machine within the same second share a folder and overwrite each other's files.
        var folder = Path.Combine(AppPaths.Reports, $"{report.Meta.CreatedUtc.ToLocalTime():yyyy-MM-dd_HH-mm-ss}_{safeName}");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, JsonName), Json.Serialize(report, true));
        // The JSON above is already on disk here, so List sees this report too; Previous excludes
        // it by id and by its strictly later time.
        File.WriteAllText(Path.Combine(folder, HtmlName), HtmlExporter.Export(report, Previous(report)));
        File.WriteAllText(Path.Combine(folder, MarkdownName), MarkdownExporter.Export(report, report.Meta.Language));
        // Feuille en texte pur, toujours produite.
        File.WriteAllText(Path.Combine(folder, TxtName), TxtExporter.Export(report, report.Meta.Language));
        return folder;
    }

    public static List<StoredReport> List()
    {
        var list = new List<StoredReport>();
        // Legacy report folders are scanned alongside the current ones.
        foreach (var dir in Directory.GetDirectories(AppPaths.Reports).Concat(AppPaths.LegacyReportFolders().SelectMany(Directory.GetDirectories)))
        {
            var json = Path.Combine(dir, JsonName);
            // Folders without rapport.json are ignored.
            if (!File.Exists(json)) continue;
            try
            {
                var r = Json.Deserialize<DiagReport>(File.ReadAllText(json));
                if (r is null) continue;
                // Un fichier corrompu change de forme sans casser la lecture : là, NullReference plutôt que JsonException.
                list.Add(new StoredReport(dir, r.Meta.ReportId, r.Meta.CreatedUtc, r.Meta.MachineName, r.Meta.Profile, r.Score?.Global, r.Findings.Count));
            }
            catch
            {
                // rapport inutilisable
            }
        }

        // Newest first, so when an id appears in several folders, Load and FolderOf get the most
        // recent.
        return list.OrderByDescending(r => r.CreatedUtc).ToList();
    }

    public static DiagReport? Load(string id)
    {
        // Every call rescans and parses all saved reports.
        var entry = List().FirstOrDefault(r => r.Id == id);
        if (entry is null) return null;
        // Unlike Previous and LoadShare, read or parse errors here reach the caller.
        return Json.Deserialize<DiagReport>(File.ReadAllText(Path.Combine(entry.Folder, JsonName)));
    }

    /// <summary>Dossier de sauvegarde d'un rapport sauvegardé, par son id — null s'il n'existe plus.</summary>
    public static string? FolderOf(string id) => List().FirstOrDefault(r => r.Id == id)?.Folder;

    /// <summary>
    /// Any earlier share file in this folder is replaced.
    /// </summary>
    public static void SaveShare(string folder, ShareInfo share)
        => File.WriteAllText(Path.Combine(folder, ShareName), Json.Serialize(share, true));

    /// <summary>Info de partage d'une sauvegarde, ou null (absente — corrompue aussi : une
    /// entrée illisible vaut le même silence, mieux vaut continuer sans partage que planter).</summary>
    public static ShareInfo? LoadShare(string? folder)
    {
        if (folder is null) return null;
        var path = Path.Combine(folder, ShareName);
        try { return File.Exists(path) ? Json.Deserialize<ShareInfo>(File.ReadAllText(path)) : null; }
        catch { return null; }
    }
    /// <summary>Dernier rapport précédent du même appareil, s'il existe.</summary>
    public static DiagReport? Previous(DiagReport report)
    {
        // Only strictly earlier reports count, and machine names match case-insensitively.
        var prev = List()
            .Where(r => r.Id != report.Meta.ReportId
                        && r.CreatedUtc < report.Meta.CreatedUtc
                        && string.Equals(r.Machine, report.Meta.MachineName, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(r => r.CreatedUtc)
            .FirstOrDefault();
        if (prev is null) return null;
        try { return Json.Deserialize<DiagReport>(File.ReadAllText(Path.Combine(prev.Folder, JsonName))); }
        catch { return null; }
    }
}
