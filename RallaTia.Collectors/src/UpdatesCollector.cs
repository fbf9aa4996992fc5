/*
 * Fills the report's Windows Update section in three stages that all write into one shared
 * UpdatesInfo: install history, a search for pending updates, and registry checks of the service
 * and policies. History and Pending both reach the Windows Update Agent through a late-bound COM
 * session. The blocking flag is derived last from whatever the policy checks added.
 */
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace RallaTia.Collectors;

public sealed class UpdatesCollector : CollectorBase
{
    public override string Id => ModuleIds.Updates;
    public override TimeSpan Estimate => TimeSpan.FromSeconds(10);

    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        var up = new RallaTia.Core.Model.UpdatesInfo();
        ctx.Report.Updates = up;
        ctx.Status(Id, "Historique Windows Update", 0.1);
        ctx.Safe(Id, () => History(up));
        ctx.Status(Id, "Mises à jour en attente", 0.5);
        ctx.Safe(Id, () => Pending(up, ct));
        ctx.Status(Id, "Stratégies de mise à jour", 0.9);
        ctx.Safe(Id, () =>
        {
            // Service
            var start = Reg.Int(Microsoft.Win32.RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\wuauserv", "Start");
            // Start values 2, 3 and 4 get labels; any other value, such as 0, shows as its number,
            // and a missing value leaves null.
            up.ServiceStartType = start switch { 2 => "Automatique", 3 => "Manuel", 4 => "Désactivé", _ => start?.ToString() };
            // Policies bloquantes
            if (Reg.Int(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "NoAutoUpdate") == 1) up.BlockingPolicies.Add(@"AU\NoAutoUpdate = 1");
            if (Reg.Int(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "DisableWindowsUpdateAccess") == 1) up.BlockingPolicies.Add("DisableWindowsUpdateAccess = 1");
            if (Reg.Int(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "SetDisableUXWUAccess") == 1) up.BlockingPolicies.Add("SetDisableUXWUAccess = 1");
            var wsus = Reg.Str(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate", "WUServer");
            // WSUS is listed only when WUServer is set and UseWUServer is also 1.
            if (wsus != null && Reg.Int(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Policies\Microsoft\Windows\WindowsUpdate\AU", "UseWUServer") == 1) up.BlockingPolicies.Add($"Serveur WSUS : {wsus}");
            // Only a pause ending more than 40 days from now counts: one ending in 60 days is
            // listed, one ending in 20 days is not. A missing or unparsable value fails TryParse
            // and is skipped.
            if (DateTime.TryParse(Reg.Str(Microsoft.Win32.RegistryHive.LocalMachine, @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings", "PauseUpdatesExpiryTime"), out var pause) && pause > DateTime.UtcNow.AddDays(40))
                up.BlockingPolicies.Add($"Mises à jour en pause jusqu'au {pause:yyyy-MM-dd}");
            if (up.ServiceStartType == "Désactivé") up.BlockingPolicies.Add("Service wuauserv désactivé");
            up.UpdatesPausedOrBlocked = up.BlockingPolicies.Count > 0;
        });
    }

    /// <summary>
    /// Reads at most the first 200 history entries. The newest successful install date is taken
    /// from all of them, not only from the last 90 days.
    /// </summary>
    private static void History(RallaTia.Core.Model.UpdatesInfo up)
    {
        var t = Type.GetTypeFromProgID("Microsoft.Update.Session");
        if (t is null) return;
        dynamic? session = Activator.CreateInstance(t);
        try
        {
            dynamic searcher = session!.CreateUpdateSearcher();
            int count = searcher.GetTotalHistoryCount();
            if (count <= 0) return;
            dynamic hist = searcher.QueryHistory(0, Math.Min(count, 200));
            var now90 = DateTime.UtcNow.AddDays(-90);
            foreach (dynamic h in (System.Collections.IEnumerable)hist)
            {
                string title = (string)(h.Title ?? "");
                DateTime date = (DateTime)h.Date;
                int op = (int)h.Operation, rc = (int)h.ResultCode;
                if (op != 1 || string.IsNullOrEmpty(title)) continue; // 1 = Install
                // The KB is the first "KB" followed by 6 to 8 digits, e.g. KB5034441; no match
                // gives an empty Value and so null. Drivers are guessed from English or French
                // title text. The HRESULT is cast to uint so negative codes print as 8 hex digits,
                // e.g. -1 becomes 0xFFFFFFFF.
                var entry = new RallaTia.Core.Model.UpdateEntry
                {
                    Title = title,
                    Date = date.ToUniversalTime(),
                    Kb = Regex.Match(title, @"KB\d{6,8}").Value is { Length: > 0 } kb ? kb : null,
                    IsDriver = title.Contains("Driver", StringComparison.OrdinalIgnoreCase) || title.Contains("pilote", StringComparison.OrdinalIgnoreCase),
                    Result = rc switch { 2 => "Réussi", 3 => "Réussi avec erreurs", 4 => "Échec", 5 => "Annulé", _ => rc.ToString() },
                    HResult = rc is 4 or 5 ? $"0x{(uint)(int)h.HResult:X8}" : null
                };
                if (rc is 2 or 3)
                {
                    if (!up.LastSuccessfulInstall.HasValue || entry.Date > up.LastSuccessfulInstall) up.LastSuccessfulInstall = entry.Date;
                    // Keeps installs from the last 90 days, capped at 40 entries in history order.
                    if (entry.Date >= now90 && up.RecentInstalled.Count < 40) up.RecentInstalled.Add(entry);
                }
                else if (rc == 4 && entry.Date >= now90) up.RecentFailures.Add(entry);
            }
            // Truncates to whole days, so 3.9 days gives 3.
            if (up.LastSuccessfulInstall is { } d) up.DaysSinceLastInstall = (int)(DateTime.UtcNow - d).TotalDays;
        }
        finally { Marshal.FinalReleaseComObject(session!); }
    }

    /// <summary>
    /// Runs the search on its own background STA thread and waits up to 45 seconds. After a timeout
    /// the method returns with whatever entries the thread has added so far.
    /// </summary>
    private static void Pending(RallaTia.Core.Model.UpdatesInfo up, CancellationToken ct)
    {
        var t = Type.GetTypeFromProgID("Microsoft.Update.Session");
        if (t is null) return;
        Exception? error = null;
        var th = new Thread(() =>
        {
            dynamic? session = null;
            try
            {
                session = Activator.CreateInstance(t);
                dynamic searcher = session!.CreateUpdateSearcher();
                // An offline search uses locally cached update data instead of contacting the
                // update service.
                searcher.Online = false;
                dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0");
                foreach (dynamic u in (System.Collections.IEnumerable)result.Updates)
                {
                    string title = (string)(u.Title ?? "");
                    // The lock is needed because the worker thread may still be appending after
                    // Join has given up.
                    lock (up.Pending) up.Pending.Add(new RallaTia.Core.Model.UpdateEntry
                    {
                        Title = title,
                        IsDriver = (int)u.Type == 2,
                        Kb = Regex.Match(title, @"KB\d{6,8}").Value is { Length: > 0 } kb ? kb : null
                    });
                }
            }
            catch (Exception e) { error = e; }
            finally { if (session is not null) Marshal.FinalReleaseComObject(session); }
        }) { IsBackground = true };
        // Must be set before Start, because apartment state cannot change once the thread runs.
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        th.Join(TimeSpan.FromSeconds(45));
        // A failed search becomes the module's error, so it does not read as an up-to-date system.
        if (error is not null) throw error;
    }
}
