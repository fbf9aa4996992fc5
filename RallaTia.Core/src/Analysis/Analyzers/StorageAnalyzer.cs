/*
 * Walks each physical disk and each fixed, non-empty volume in the storage report. For disks it
 * checks SMART and NVMe health signals, overall health status, wear, spare capacity, temperature,
 * failing attributes and a system disk on a hard drive. For volumes it checks low free space and a
 * set dirty bit, then adds one finding for large recoverable temporary files. For each disk, a
 * shared parameter dictionary holding the disk name is built once. Merge copies it with one extra
 * key whenever a finding needs another value, leaving the shared dictionary as it was. Disk
 * findings use the disk number as instance, while volume findings use the letter or label.
 */
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis.Analyzers;

/// <summary>SSD / disques : SMART, usure, température, espace libre, dirty bit, fichiers récupérables.</summary>
public sealed class StorageAnalyzer : IAnalyzer
{
    public void Analyze(AnalysisContext ctx)
    {
        var st = ctx.Report.Storage;
        // Without a storage section no finding is produced.
        if (st is null) return;

        foreach (var d in st.Disks)
        {
            // Falls back to the number when no model is reported, e.g. "Disque 1".
            string diskName = d.Model ?? $"Disque {d.Number}";
            string key = d.Number.ToString();
            var sm = d.Smart;
            var shared = new Dictionary<string, object?> { ["disk"] = diskName };
            // Joins the SMART sources that were read; it is cited for findings whose values may
            // come from any of them.
            string src = string.Join(", ", sm.Sources);

            // SMART : échec prédictif (le signal le plus fiable Windows-natif)
            if (sm.PredictFailure == true)
                ctx.Add("storage.smart.predictfail", instance: key, p: shared,
                    measured: "PredictFailure = true", threshold: null, source: src);

            // État global du disque
            if (d.HealthStatus == "Unhealthy")
                ctx.Add("storage.health.unhealthy", instance: key, p: shared,
                    measured: $"HealthStatus = {d.HealthStatus} / {d.OperationalStatus}", threshold: null, source: "MSFT_PhysicalDisk");
            else if (d.HealthStatus == "Warning")
                ctx.Add("storage.health.warning", instance: key, p: shared,
                    measured: $"HealthStatus = {d.HealthStatus} / {d.OperationalStatus}", threshold: null, source: "MSFT_PhysicalDisk");

            // Statut critique NVMe
            if (sm.CriticalWarning is > 0)
            {
                // The "> 0" pattern already excludes null, so Value is present. The byte is shown
                // in hex and expanded by DecodeNvmeWarning into one evidence line per set bit.
                ctx.Add("storage.smart.nvmecritical", instance: key, p: shared,
                    measured: $"Critical Warning = 0x{sm.CriticalWarning:X2}", threshold: null, source: "NVMe SMART/Health log (02h)",
                    evidence: DecodeNvmeWarning(sm.CriticalWarning!.Value));
            }

            // Secteurs en attente / non corrigibles
            if (sm.PendingSectors is > 0)
                ctx.Add("storage.smart.pending", instance: key, p: Merge(shared, "count", sm.PendingSectors),
                    measured: $"{sm.PendingSectors}", threshold: "0", source: "SMART C5 (Current Pending Sector)");
            // Pending and uncorrectable sectors both use threshold 0: any positive count raises a
            // finding, and a null count raises none.
            if (sm.UncorrectableSectors is > 0)
                ctx.Add("storage.smart.uncorrectable", instance: key, p: Merge(shared, "count", sm.UncorrectableSectors),
                    measured: $"{sm.UncorrectableSectors}", threshold: "0", source: "SMART C6 / BB");

            // Secteurs réalloués
            if (sm.ReallocatedSectors is > 0)
            {
                // With the default of 50, 1 to 49 reallocated sectors give a Warning that cites
                // threshold 0, and 50 or more give Critical that cites 50.
                bool critical = sm.ReallocatedSectors >= ctx.T("reallocatedCrit", 50);
                ctx.Add("storage.smart.reallocated", instance: key,
                    p: Merge(shared, "count", sm.ReallocatedSectors),
                    measured: $"{sm.ReallocatedSectors}", threshold: critical ? $"{ctx.T("reallocatedCrit", 50)}" : "0",
                    source: "SMART 05 (Reallocated Sectors Count)",
                    severity: critical ? Severity.Critical : Severity.Warning);
            }

            // Erreurs média NVMe
            if (sm.MediaErrors is > 0)
                ctx.Add("storage.smart.mediaerrors", instance: key, p: Merge(shared, "count", sm.MediaErrors),
                    measured: $"{sm.MediaErrors}", threshold: "0", source: "NVMe Media and Data Integrity Errors");

            // Usure
            if (sm.WearPercent is { } wear)
            {
                // Wear is the percentage used, checked from critical down to warning so at most
                // one wear finding is added. Example: 97 gives Critical with 3 remaining, and 85
                // gives a Warning with 15 remaining. Math.Max keeps the remaining value at 0 when
                // wear exceeds 100.
                if (wear >= ctx.T("ssdWearCritPct", 95))
                    ctx.Add("storage.smart.wear", instance: key,
                        p: Merge(shared, "remaining", Math.Max(0, 100 - wear)),
                        measured: $"{wear} % utilisé", threshold: $"{ctx.T("ssdWearCritPct", 95)} %", source: src,
                        severity: Severity.Critical);
                else if (wear >= ctx.T("ssdWearWarnPct", 80))
                    ctx.Add("storage.smart.wear", instance: key,
                        p: Merge(shared, "remaining", 100 - wear),
                        measured: $"{wear} % utilisé", threshold: $"{ctx.T("ssdWearWarnPct", 80)} %", source: src);
            }

            // Réserve de secours
            if (sm.AvailableSparePercent is { } spare && sm.AvailableSpareThreshold is { } thr && spare <= thr)
                ctx.Add("storage.smart.spare", instance: key, p: Merge(shared, "spare", spare),
                    measured: $"{spare} %", threshold: $"{thr} %", source: "NVMe Available Spare");

            // Erreurs CRC
            if (sm.CrcErrors is { } crc && crc >= ctx.T("crcErrorsWarn", 10))
                ctx.Add("storage.smart.crc", instance: key, p: Merge(shared, "count", crc),
                    measured: $"{crc}", threshold: $"{ctx.T("crcErrorsWarn", 10)}", source: "SMART C7 (UltraDMA CRC Error Count)");

            // Température
            if (sm.TemperatureC is { } temp)
            {
                // The limit depends on bus, then media: by default 75 °C for NVMe, 55 °C for a
                // hard drive, and 65 °C for anything else.
                bool isHdd = string.Equals(d.MediaType, "HDD", StringComparison.OrdinalIgnoreCase);
                double threshold = d.BusType == "NVMe" ? ctx.T("nvmeTempWarnC", 75)
                                 : isHdd                ? ctx.T("hddTempWarnC", 55)
                                 : ctx.T("sataSsdTempWarnC", 65);
                // Inclusive comparison: an NVMe drive at exactly 75 °C already triggers it.
                if (temp >= threshold)
                    ctx.Add("storage.temp.high", instance: key, p: Merge(shared, "temp", temp),
                        measured: $"{temp} °C", threshold: $"{threshold} °C", source: src);
            }

            // Attributs en échec
            foreach (var a in sm.Attributes.Where(a => a.Failing))
                ctx.Add("storage.smart.attrfail", instance: $"{key}-{a.Id}", p: Merge(Merge(shared, "attr", a.Name), "id", $"{a.Id:X2}"),
                    measured: $"{a.Current} (pire {a.Worst})", threshold: $"{a.Threshold}", source: "SMART");

            // HDD en tant que disque système (info)
            if (d.IsSystemDisk && string.Equals(d.MediaType, "HDD", StringComparison.OrdinalIgnoreCase))
                ctx.Add("storage.system.hdd", instance: key, p: shared,
                    measured: $"{d.MediaType} ({d.BusType})", threshold: null, source: "MSFT_PhysicalDisk.MediaType");
        }

        // --- Espace libre ---
        foreach (var v in st.Volumes.Where(v => v.SizeBytes > 0 && v.DriveType == "Fixed"))
        {
            // A volume without a letter is named by its label, then by "?".
            string loc = v.Letter ?? v.Label ?? "?";
            var shared = new Dictionary<string, object?>
            {
                ["volume"] = v.Letter,
                ["free"] = Localized.Bytes(v.FreeBytes),
                ["pct"] = Math.Round(v.FreePercent)
            };
            // Converts free bytes to binary gigabytes (1024³ bytes) to compare with the GB limits.
            double freeGb = v.FreeBytes / 1024d / 1024 / 1024;
            // System volumes use absolute GB limits, while other fixed volumes use a percentage
            // limit.
            if (v.IsSystem)
            {
                // Example: 18 GB free is above crit 10 but below warn 25, so storage.space.low is
                // added; below 10 only the critical finding is added.
                double crit = ctx.T("sysFreeCritGb", 10), warn = ctx.T("sysFreeWarnGb", 25);
                if (freeGb < crit)
                    ctx.Add("storage.space.critical", instance: loc, p: shared,
                        measured: $"{Localized.FormatBytes(v.FreeBytes, "fr")} ({v.FreePercent:0} %)", threshold: $"{crit} Go", source: "Win32_Volume");
                else if (freeGb < warn)
                    ctx.Add("storage.space.low", instance: loc, p: shared,
                        measured: $"{Localized.FormatBytes(v.FreeBytes, "fr")} ({v.FreePercent:0} %)", threshold: $"{warn} Go", source: "Win32_Volume");
            }
            // Volume de données : seuil plus bas (5 %)
            else if (v.FreePercent < ctx.T("dataFreeWarnPct", 5))
            {
                ctx.Add("storage.space.datalow", instance: loc, p: shared,
                    measured: $"{v.FreePercent:0} %", threshold: $"{ctx.T("dataFreeWarnPct", 5)} %", source: "Win32_Volume");
            }

            // Checked on every listed volume whatever the free-space outcome; a null dirty bit
            // counts as not set.
            if (v.DirtyBit == true)
                ctx.Add("storage.dirty", instance: loc, p: shared,
                    measured: "DirtyBitSet = true", threshold: null, source: "Win32_Volume.DirtyBitSet");
        }

        // --- Fichiers temporaires récupérables ---
        if (st.Cleanup.RecoverableBytes >= ctx.T("recoverableInfoGb", 5) * 1024 * 1024 * 1024)
        {
            // Reached when recoverable bytes reach recoverableInfoGb (default 5) times 1024³. The
            // evidence breaks the total into each cleanup category.
            ctx.Add("storage.recoverable",
                measured: null, threshold: null, source: "Analyse des dossiers",
                p: new() { ["size"] = Localized.Bytes(st.Cleanup.RecoverableBytes) },
                evidence: new[]
                {
                    $"Temp utilisateur : {Localized.FormatBytes(st.Cleanup.UserTempBytes, "fr")}",
                    $"Temp Windows : {Localized.FormatBytes(st.Cleanup.WindowsTempBytes, "fr")}",
                    $"Cache Windows Update : {Localized.FormatBytes(st.Cleanup.WindowsUpdateCacheBytes, "fr")}",
                    $"Corbeille : {Localized.FormatBytes(st.Cleanup.RecycleBinBytes, "fr")}",
                    $"Optimisation de distribution : {Localized.FormatBytes(st.Cleanup.DeliveryOptimizationBytes, "fr")}",
                    $"Rapports de plantage : {Localized.FormatBytes(st.Cleanup.CrashDumpsBytes, "fr")}",
                    $"Windows.old : {Localized.FormatBytes(st.Cleanup.WindowsOldBytes, "fr")}"
                });
        }
    }

    /// <summary>
    /// Returns a new dictionary copied from d with k set, overwriting any existing k, and leaves d
    /// unchanged; nesting two calls adds two keys, as the failing-attribute finding does.
    /// </summary>
    private static Dictionary<string, object?> Merge(Dictionary<string, object?> d, string k, object? v)
        => new(d) { [k] = v };

    /// <summary>
    /// Yields one line per set bit among the five lowest bits, in bit order, and ignores higher
    /// bits. Example: 0x05 yields the spare line and then the reliability line.
    /// </summary>
    private static IEnumerable<string> DecodeNvmeWarning(int cw)
    {
        if ((cw & 0x01) != 0) yield return "Réserve de secours sous le seuil (available spare)";
        if ((cw & 0x02) != 0) yield return "Température hors limites";
        if ((cw & 0x04) != 0) yield return "Fiabilité dégradée (erreurs internes)";
        if ((cw & 0x08) != 0) yield return "Support passé en lecture seule";
        if ((cw & 0x10) != 0) yield return "Échec de la mémoire de sauvegarde volatile";
    }
}
