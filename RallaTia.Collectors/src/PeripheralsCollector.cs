/*
 * Creates a PeripheralsInfo, attaches it to the scan report before any query runs, and fills it in
 * two passes, each wrapped in ctx.Safe and announced with a progress fraction. The first pass
 * reads Win32_PnPEntity rows for five PNP classes and sorts them into an audio list or a USB list.
 * The USB list is then deduplicated and reordered. The second pass reads every Win32_Printer row
 * and matches it against a single Win32_PrintJob result to count queued and failed jobs per
 * printer.
 */
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;

using System;
using System.Linq;
using System.Threading;

namespace RallaTia.Collectors;

/// <summary>Périphériques USB, imprimantes, audio (Windows uniquement).</summary>
public sealed class PeripheralsCollector : CollectorBase
{
    public override string Id => ModuleIds.Peripherals;
    public override TimeSpan Estimate => TimeSpan.FromSeconds(4);

    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        var p = new PeripheralsInfo();
        ctx.Report.Peripherals = p;

        ctx.Status(Id, "Périphériques USB et audio", 0.2);
        ctx.Safe(Id, () =>
        {
            var rows = Wmi.Query(@"root\cimv2",
                "SELECT Name, PNPClass, Status, ConfigManagerErrorCode, Manufacturer, Present FROM Win32_PnPEntity " +
                "WHERE PNPClass='USB' OR PNPClass='AudioEndpoint' OR PNPClass='MEDIA' OR PNPClass='HIDClass' OR PNPClass='Bluetooth'");
            // After this loop, USB entries with an identical Name keep only the first one seen.
            // The list is then ordered so entries with an error code come first, because false
            // sorts before true, and then by name. The audio list is neither deduplicated nor
            // reordered.
            foreach (var r in rows)
            {
                // A row is skipped only when Present is explicitly false, so a row with a null
                // Present is still kept.
                if (r.Bool("Present") == false)
                    continue;
                // ErrorCode keeps only positive ConfigManagerErrorCode values, so zero or a
                // missing value becomes null and the device sorts after faulty ones. A missing
                // name becomes "?".
                var dev = new DeviceEntry
                {
                    Name = r.Str("Name") ?? "?",
                    Status = r.Str("Status"),
                    ErrorCode = r.Int("ConfigManagerErrorCode") is > 0 ? r.Int("ConfigManagerErrorCode") : null,
                    Manufacturer = r.Str("Manufacturer"),
                };
                string? cls = r.Str("PNPClass");
                // AudioEndpoint and MEDIA go to the audio list. USB, HIDClass and Bluetooth go to
                // the USB list unless the name contains the English or French root hub label,
                // compared case-insensitively.
                if (cls == "AudioEndpoint" || cls == "MEDIA")
                    p.Audio.Add(dev);
                else if (!dev.Name.Contains("Root Hub", StringComparison.OrdinalIgnoreCase)
                         && !dev.Name.Contains("Concentrateur USB racine", StringComparison.OrdinalIgnoreCase))
                    p.Usb.Add(dev);
            }
            // Dédoublonner par nom.
            p.Usb = p.Usb.GroupBy(x => x.Name).Select(g => g.First()).OrderBy(x => x.ErrorCode is null).ThenBy(x => x.Name).ToList();
        });

        ctx.Status(Id, "Imprimantes", 0.7);
        ctx.Safe(Id, () =>
        {
            // Jobs are fetched once for all printers. A job belongs to a printer when its Name
            // starts with that printer's name plus a comma, case-insensitively: job "Office,12"
            // matches printer "Office" but not printer "Office2".
            var jobs = Wmi.TryQuery(@"root\cimv2", "SELECT Name, Status, JobStatus FROM Win32_PrintJob");
            foreach (var pr in Wmi.Query(@"root\cimv2",
                         "SELECT Name, PrinterStatus, Default, Network, DriverName, WorkOffline FROM Win32_Printer"))
            {
                string name = pr.Str("Name") ?? "?";
                var pj = jobs.Where(j => (j.Str("Name") ?? "").StartsWith(name + ",", StringComparison.OrdinalIgnoreCase)).ToList();
                // WorkOffline set to true overrides PrinterStatus with "Hors ligne". Codes 3 to 7
                // map to labels, 1 or 2 map to "Inconnu", and any other or missing code gives
                // null. ErrorJobs counts matched jobs whose JobStatus or Status contains "Error".
                p.Printers.Add(new PrinterEntry
                {
                    Name = name,
                    Status = pr.Bool("WorkOffline") == true ? "Hors ligne" : pr.Int("PrinterStatus") switch
                    {
                        3 => "Prête",
                        4 => "Impression",
                        5 => "Préchauffage",
                        6 => "Arrêtée",
                        7 => "Hors ligne",
                        1 or 2 => "Inconnu",
                        _ => null,
                    },
                    IsDefault = pr.Bool("Default") == true,
                    IsNetwork = pr.Bool("Network") == true,
                    Driver = pr.Str("DriverName"),
                    JobsInQueue = pj.Count,
                    ErrorJobs = pj.Count(j => (j.Str("JobStatus") ?? "").Contains("Error", StringComparison.OrdinalIgnoreCase)
                                              || (j.Str("Status") ?? "").Contains("Error", StringComparison.OrdinalIgnoreCase)),
                });
            }
        });
    }
}
