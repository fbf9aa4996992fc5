using System.Globalization;

namespace RallaTia.Stress;

/// <summary>
/// Lecture du CSV de PresentMon : repère les colonnes utiles à partir de
/// l'en-tête, puis découpe chaque ligne en image (temps entre présentations,
/// temps GPU et CPU, latence d'affichage, mode de présentation, intervalle de
/// synchro).
/// </summary>
public sealed class PresentMonCsv
{
    private int _app, _start, _ms, _gpu, _cpu, _lat, _mode, _sync;

    public static PresentMonCsv? FromHeader(string header)
    {
        string[] cols = header.Split(',');
        // Takes the first of the alternative names that exists, matched trimmed and
        // case-insensitively; -1 if none does.
        int Idx(params string[] names) => names.Select(n => Array.FindIndex(cols, x => x.Trim().Equals(n, StringComparison.OrdinalIgnoreCase))).FirstOrDefault(i => i >= 0, -1);
        var p = new PresentMonCsv
        {
            _app = Idx("Application"),
            _start = Idx("CPUStartTime", "TimeInSeconds"),   // l'heure absolue est absente en mode console
            _ms = Idx("MsBetweenPresents", "MsBetweenAppStart"),
            _gpu = Idx("MsGPUBusy"), _cpu = Idx("MsCPUBusy"),
            _lat = Idx("DisplayLatency"), _mode = Idx("PresentMode"), _sync = Idx("SyncInterval"),
        };
        // Only the app and frame-time columns are required; any other missing column reads as
        // null.
        return p._app >= 0 && p._ms >= 0 ? p : null;
    }

    public LiveGameCapture.FrameRow? Parse(string line)
    {
        var c = line.Split(',');
        // Rows too short to reach both required columns, or with an unreadable frame time, are
        // skipped.
        if (c.Length <= Math.Max(_app, _ms) || Num(c, _ms) is not { } ms) return null;
        // A missing start column gives 0.
        return new LiveGameCapture.FrameRow(c[_app], Num(c, _start) ?? 0, ms)
        {
            GpuBusy = Num(c, _gpu), CpuBusy = Num(c, _cpu), DisplayLatency = Num(c, _lat),
            PresentMode = _mode >= 0 && _mode < c.Length && c[_mode].Length > 0 && c[_mode] != "NA" ? c[_mode] : null,
            SyncInterval = Num(c, _sync) is { } s ? (int)s : null,
        };
    }

    /// <summary>
    /// The invariant culture makes "16.67" parse the same on any system locale.
    /// </summary>
    private static double? Num(string[] c, int i) => i >= 0 && i < c.Length && double.TryParse(c[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
}
