/*
 * Gathers 30 days of Windows stability evidence into the StabilityInfo on the scan report. Collect
 * attaches that object first, then fills it section by section, each inside its own ctx.Safe call
 * with a progress status. Most sections query the System or Application event log through Read, a
 * lazy newest-first reader with a record cap. Summaries groups those records by provider and event
 * id. Bsods merges minidump files with WER 1001 events, and the reliability index comes from WMI
 * instead of the event log.
 */
using System.Diagnostics.Eventing.Reader;
using System.Text.RegularExpressions;
using RallaTia.Core.Analysis;
using RallaTia.Collectors.Native;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;

namespace RallaTia.Collectors;

/// <summary>Historique de stabilité des 30 derniers jours : BSOD (crash dumps + Event 1001 WER),
/// Kernel-Power 41, WHEA-Logger (erreurs matérielles — CPU/RAM/PCIe/bus, signal n°1 des plantages
/// « aléatoires »), erreurs sur le disque/NTFS/stockage de démarrage, pilotes graphiques
/// (TDR Display 4101 + opcodes nvlddmkm 13/14/153), bridages, plantages d'applications et indice de fiabilité.</summary>
public sealed class StabilityCollector : CollectorBase
{
    private const int Days = 30;
    public override string Id => ModuleIds.Stability;
    public override TimeSpan Estimate => TimeSpan.FromSeconds(12);

    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        var st = new StabilityInfo { LookbackDays = Days };
        // The report is given the object before any query runs, so fields filled by earlier
        // sections stay on the report if a later section fails.
        ctx.Report.Stability = st;
        var since = DateTime.UtcNow.AddDays(-Days);
        // XPath timediff takes milliseconds: 30 days is 2,592,000,000 ms, which is above the int
        // maximum, hence long.
        long ms = (long)TimeSpan.FromDays(Days).TotalMilliseconds;

        ctx.Status(Id, "Écrans bleus", 0.05);
        ctx.Safe(Id, () => Bsods(st, since, ms));
        ctx.Status(Id, "Arrêts brutaux", 0.25);
        ctx.Safe(Id, () =>
        {
            foreach (var ev in Read("System", $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Power'] and EventID=41 and TimeCreated[timediff(@SystemTime) <= {ms}]]]", 200))
                using (ev) if (ev.TimeCreated is { } tc) st.KernelPower41.Add(tc.ToUniversalTime());
            // Count walks up to 200 records and disposes each one, so the reported figure never
            // exceeds 200.
            st.UnexpectedShutdowns = Read("System", $"*[System[Provider[@Name='EventLog'] and EventID=6008 and TimeCreated[timediff(@SystemTime) <= {ms}]]]", 200).Count(e => { e.Dispose(); return true; });
        });
        ctx.Status(Id, "Erreurs matérielles (WHEA)", 0.40);
        // Levels 1, 2 and 3 are the standard critical, error and warning levels; informational
        // entries are left out.
        ctx.Safe(Id, () => st.Whea = Summaries("System", $"*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= {ms}]]]"));
        ctx.Status(Id, "Erreurs disque", 0.5);
        ctx.Safe(Id, () => st.DiskErrors = Summaries("System", $"*[System[((Provider[@Name='disk'] and (EventID=7 or EventID=11 or EventID=51 or EventID=153)) or (Provider[@Name='Ntfs' or @Name='Microsoft-Windows-Ntfs'] and (EventID=55 or EventID=98 or EventID=137 or EventID=140)) or (Provider[@Name='stornvme' or @Name='storahci' or @Name='iaStorAC' or @Name='iaStorA' or @Name='iaStorVD'] and (EventID=9 or EventID=11 or EventID=129))) and (Level=1 or Level=2 or Level=3) and TimeCreated[timediff(@SystemTime) <= {ms}]]]"));
        ctx.Status(Id, "Plantages du pilote graphique", 0.60);
        // Display 4101 = pilote graphique Windows a planté et a été redémarré (TDR/VIDEO_TDR_FAILURE) ;
        // nvlddmkm 13/14/153 = erreurs signalées par le module noyau NVIDIA ;
        // amdkmdag : erreurs critiques/erreurs du pilote AMD.
        ctx.Safe(Id, () => st.GpuTdr = Summaries("System", $"*[System[((Provider[@Name='Display'] and EventID=4101) or (Provider[@Name='nvlddmkm'] and (EventID=13 or EventID=14 or EventID=153)) or (Provider[@Name='amdkmdag'] and Level<=2)) and TimeCreated[timediff(@SystemTime) <= {ms}]]]"));
        ctx.Status(Id, "Bridage du processeur", 0.70);
        // Only a count is kept, capped at 1000 records.
        ctx.Safe(Id, () => st.ThrottlingEvents = Read("System", $"*[System[Provider[@Name='Microsoft-Windows-Kernel-Processor-Power'] and EventID=37 and TimeCreated[timediff(@SystemTime) <= {ms}]]]", 1000).Count(e => { e.Dispose(); return true; }));
        ctx.Status(Id, "Plantages d'applications", 0.8);
        ctx.Safe(Id, () =>
        {
            var apps = new Dictionary<string, AppCrash>(StringComparer.OrdinalIgnoreCase);
            foreach (var ev in Read("Application", $"*[System[Provider[@Name='Application Error'] and EventID=1000 and TimeCreated[timediff(@SystemTime) <= {ms}]]]", 2000))
                using (ev)
                {
                    var props = ev.Properties;
                    // The first property is read as the application name and the fourth as the
                    // faulting module, so records with fewer than four properties are skipped.
                    if (props.Count < 4) continue;
                    string app = props[0].Value?.ToString() ?? "?";
                    // The dictionary ignores case, so names that differ only in letter case share
                    // one entry.
                    if (!apps.TryGetValue(app, out var c)) apps[app] = c = new AppCrash { Application = app };
                    c.Count++;
                    // Records arrive newest first, so ??= keeps the module from the newest crash
                    // that reported a non-null value.
                    c.FaultingModule ??= props[3].Value?.ToString();
                    if (ev.TimeCreated is { } tc && (c.LastUtc == null || tc.ToUniversalTime() > c.LastUtc)) c.LastUtc = tc.ToUniversalTime();
                }
            // Keeps the 30 applications with the most crashes.
            st.AppCrashes = apps.Values.OrderByDescending(c => c.Count).Take(30).ToList();
        });
        ctx.Status(Id, "Indice de fiabilité", 0.9);
        ctx.Safe(Id, () =>
        {
            // WMI renvoie 0–10 (parfois des valeurs négatives pour les indices « non disponibles »).
            // On part de la lecture la plus récente encore valable puis on retient le jour le plus
            // défavorable de la fenêtre, qui résume mieux la période qu'une moyenne d'index.
            var samples = Wmi.TryQuery("root\\cimv2", "SELECT SystemStabilityIndex, TimeGenerated FROM Win32_ReliabilityStabilityMetrics WHERE TimeGenerated >= '"
                    + System.Management.ManagementDateTimeConverter.ToDmtfDateTime(DateTime.Now.AddDays(-Days)) + "'")
                .Select(r => (d: r.Dbl("SystemStabilityIndex"), t: r.Date("TimeGenerated")))
                .Where(r => r.d is >= 0 and <= 10 && r.t is { } t && t >= DateTime.Now.AddDays(-Days))
                .OrderByDescending(r => r.t).ToList();
            // No valid sample leaves both index fields at their defaults.
            if (samples.Count == 0) return;
            // The list is sorted newest first, so element 0 is the latest reading, rounded to two
            // decimals.
            st.ReliabilityIndex = Math.Round(samples[0].d!.Value, 2);
            // The lowest value in the window. For example, readings 7.5, 3.2 and 9.1 give a
            // current index from the newest reading and a minimum of 3.2.
            st.ReliabilityIndexMin30d = Math.Round(samples.Where(r => r.t >= DateTime.Now.AddDays(-Days)).Min(r => r.d!.Value), 2);
        });
        // Événements critiques du journal Système sur 30 jours : les 15 sources les plus fréquentes.
        ctx.Safe(Id, () => st.CriticalEvents = Summaries("System", $"*[System[Level=1 and TimeCreated[timediff(@SystemTime) <= {ms}]]]").Take(15).ToList());
    }

    /// <summary>Crash dumps (minidump) dont on extrait code d'arrêt, paramètres et module coupable.</summary>
    private static void Bsods(StabilityInfo st, DateTime since, long ms)
    {
        // Stop-code names are looked up by an eight-digit uppercase hex string such as
        // "0x0000007E". Both the dump path and the event path build that form.
        var names = RulesProvider.Current.Lists.StopCodes;
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Minidump");
        if (Directory.Exists(dir))
        {
            string[] files;
            // Access denial yields an empty list, while other exceptions leave Bsods and reach the
            // ctx.Safe wrapper.
            try { files = Directory.GetFiles(dir, "*.dmp"); } catch (UnauthorizedAccessException) { files = []; }
            foreach (var f in files)
            {
                DateTime wt = File.GetLastWriteTimeUtc(f);
                // The file's last write time stands in for the crash time, both for the window
                // filter and for TimeUtc.
                if (wt < since) continue;
                var info = Minidump.Read(f);
                // Dumps that Minidump.Read cannot parse are skipped.
                if (info is null) continue;
                string code = $"0x{info.BugCheck:X8}";
                st.Bsods.Add(new BsodEntry
                {
                    TimeUtc = wt, StopCode = code, StopCodeName = names.GetValueOrDefault(code)?.Name,
                    Parameters = [.. info.Parameters.Select(p => $"0x{p:X}")], DumpFile = Path.GetFileName(f), SuspectedDriver = info.SuspectedDriver,
                });
            }
        }
        // Event 1001 de WER porte le code d'arrêt en texte ("0x00000124 (0x...)") ; on l'ajoute s'il manque des dumps.
        foreach (var ev in Read("System", $"*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001 and TimeCreated[timediff(@SystemTime) <= {ms}]]]", 100))
            using (ev)
            {
                if (ev.TimeCreated is not { } tc) continue;
                var time = tc.ToUniversalTime();
                // An event within 15 minutes of an entry already listed counts as the same crash
                // and is skipped, so a crash with both a dump and an event appears once.
                if (st.Bsods.Any(b => b.TimeUtc is { } bt && Math.Abs((bt - time).TotalMinutes) < 15)) continue;
                string text = ev.Properties.Count > 0 ? ev.Properties[0].Value?.ToString() ?? "" : "";
                // For text "0x7e (0x1, 0x2)", group 1 is "7e" and group 2 is "0x1, 0x2". That
                // yields code "0x0000007E" and parameters "0x1" and "0x2".
                var m = Regex.Match(text, @"0x([0-9a-fA-F]{1,8})\s*\(([^)]*)\)");
                if (!m.Success) continue;
                // At most eight hex digits always fit in UInt32, so the conversion cannot
                // overflow.
                string code = "0x" + Convert.ToUInt32(m.Groups[1].Value, 16).ToString("X8");
                st.Bsods.Add(new BsodEntry { TimeUtc = time, StopCode = code, StopCodeName = names.GetValueOrDefault(code)?.Name, Parameters = [.. m.Groups[2].Value.Split(',').Select(s => s.Trim())], DumpFile = ev.Properties.Count > 1 ? Path.GetFileName(ev.Properties[1].Value?.ToString()) : null });
            }
        // Dump entries and event entries are merged in one list sorted newest first.
        st.Bsods = [.. st.Bsods.OrderByDescending(b => b.TimeUtc)];
    }

    /// <summary>
    /// Lazy iterator: any exception while opening or reading ends the sequence without error.
    /// ReverseDirection makes the cap keep the newest records. Callers must dispose every yielded
    /// record, and the reader is disposed when enumeration ends or is abandoned.
    /// </summary>
    private static IEnumerable<EventRecord> Read(string log, string xpath, int max)
    {
        EventLogReader reader;
        try { reader = new EventLogReader(new EventLogQuery(log, PathType.LogName, xpath) { ReverseDirection = true }); }
        catch { yield break; }
        using (reader)
            for (int i = 0; i < max; i++)
            {
                EventRecord? ev;
                try { ev = reader.ReadEvent(); } catch { yield break; }
                if (ev is null) yield break;
                yield return ev;
            }
    }

    private static List<EventSummary> Summaries(string log, string xpath)
    {
        // One entry per provider and event id pair, and a missing provider name falls under "?".
        var map = new Dictionary<(string Source, int Id), EventSummary>();
        foreach (var ev in Read(log, xpath, 3000))
            using (ev)
            {
                var key = (Source: ev.ProviderName ?? "?", ev.Id);
                var time = ev.TimeCreated?.ToUniversalTime();
                if (!map.TryGetValue(key, out var s))
                {
                    string? sample = null;
                    // The sample comes from the first record seen for a key, which is the newest.
                    // Only the first line of the description is kept, and a formatting failure
                    // leaves the sample null.
                    try { sample = ev.FormatDescription()?.Split('\n')[0].Trim(); } catch { }
                    // Samples longer than 200 characters are cut to 200.
                    map[key] = s = new EventSummary { Source = key.Source, EventId = key.Id, Sample = sample?.Length > 200 ? sample[..200] : sample };
                }
                s.Count++;
                if (time is { } t)
                {
                    if (s.LastUtc is null || t > s.LastUtc) s.LastUtc = t;
                    if (s.FirstUtc is null || t < s.FirstUtc) s.FirstUtc = t;
                }
            }
        // Sorted by count descending, so callers taking the first entries get the most frequent
        // sources, such as the 15 kept for CriticalEvents.
        return [.. map.Values.OrderByDescending(s => s.Count)];
    }
}
