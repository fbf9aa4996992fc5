/*
 * Turns the collected security snapshot into findings through ctx.Add. It covers antivirus state,
 * Defender policy, signatures, exclusions and threats, firewall profiles, UAC, SmartScreen,
 * suspicious persistence, crack traces, the hosts file, the proxy and flagged browser extensions.
 * If ctx.Report.Security is null it returns before adding anything. The Software and Network
 * sections are each skipped when null. Thresholds come from ctx.T with fallback defaults and rule
 * lists from ctx.Rules.Lists, and some findings get a ReinstallWeight set on the object ctx.Add
 * returns.
 */
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis.Analyzers;

public sealed class SecurityAnalyzer : IAnalyzer
{
    /// <summary>
    /// Kinds that count as an actual crack being present. Kinds outside this set and outside
    /// "download", "torrent" and "browser" are reported by no crack finding, even though
    /// CrackKindName has labels for more kinds.
    /// </summary>
    public static readonly HashSet<string> StrongCrackKinds = new()
    { "game", "tool", "patched", "injected", "firewall", "executed", "repack", "jetbrains", "defender", "exclusion", "hosts" };

    public void Analyze(AnalysisContext ctx)
    {
        var sec = ctx.Report.Security;
        if (sec is null) return;

        // activeAv keeps only enabled products, while nonDefenderAv also keeps disabled ones, so
        // an inactive third-party product is still reported below with measured "inactif".
        var activeAv = sec.Antivirus.Where(a => a.Enabled).ToList();
        var nonDefenderAv = sec.Antivirus.Where(a => !a.IsDefender).ToList();
        // Modern products (Defender as engine) often leave the legacy WMI flags off even when the AV is on.
        bool defenderEngineActive = sec.Defender.RealTimeProtection == true && sec.Defender.PassiveMode != true;

        // Reported only when no product is enabled and the Defender engine is not active either.
        // Since activeAv is empty here, every evidence line describes a disabled product.
        if (activeAv.Count == 0 && !defenderEngineActive)
        {
            ctx.Add("sec.av.none", source: "SecurityCenter2.AntiVirusProduct / MSFT_MpComputerStatus",
                evidence: sec.Antivirus.Select(a => $"{a.Name}: désactivé"));
        }

        var thirdparty = activeAv.Where(a => !a.IsDefender).ToList();
        // Two or more enabled non-Defender products are reported as a conflict, and the same count
        // raises each third-party finding in the loop to Warning.
        if (thirdparty.Count >= 2)
        {
            ctx.Add("sec.av.multiple", null, new Dictionary<string, object> { ["list"] = string.Join(", ", thirdparty.Select(a => a.Name)) },
                source: "SecurityCenter2.AntiVirusProduct",
                evidence: thirdparty.Select(a => a.Name));
        }

        foreach (var av in nonDefenderAv)
        {
            // Cross-reference with the cached program list → opportunity to flag software.
            var flaggedProgram = ctx.Report.Software?.Programs.FirstOrDefault(p => p.FlaggedAs is not null && Similar(p.Name, av.Name));
            // If no flagged program matches, any program whose name contains the product's first
            // word is used, so the uninstall target can still be set for an unflagged install.
            flaggedProgram ??= ctx.Report.Software?.Programs.FirstOrDefault(p => Similar(p.Name, av.Name));
            // The first "antivirus" software rule matching the product name supplies the reason
            // text and the ProblematicAv flag. Without a match the reason is an empty LocText and
            // the product is not problematic.
            var rule = ctx.Rules.Lists.Software.FirstOrDefault(r => r.Kind == "antivirus" && r.Matches(av.Name, null));
            bool problematic = rule?.ProblematicAv ?? false;

            // Severity is Info unless two or more third-party products are active or the rule
            // marks this one as problematic.
            ctx.Add("sec.av.thirdparty", av.Name, new Dictionary<string, object> { ["av"] = av.Name, ["reason"] = rule?.Reason ?? new LocText() },
                measured: av.Enabled ? "actif" : "inactif",
                source: "SecurityCenter2.AntiVirusProduct",
                severity: thirdparty.Count >= 2 || problematic ? Severity.Warning : Severity.Info,
                uninstallTarget: flaggedProgram?.RegistryKey);

            // Only an enabled product is checked for staleness, because a disabled one is already
            // reported as inactive.
            if (av.Enabled && !av.UpToDate)
                ctx.Add("sec.av.outdated", av.Name, new Dictionary<string, object> { ["av"] = av.Name }, source: "SecurityCenter2.productState");
        }

        // Defender (or its components)
        var d = sec.Defender;
        // The policy finding is suppressed whenever an enabled third-party antivirus exists.
        if (d.DisabledByPolicy == true && thirdparty.Count == 0)
            ctx.Add("sec.defender.policy", source: @"HKLM\SOFTWARE\Policies\Microsoft\Windows Defender");

        // With the default of 7, an age of 7 days is reported and 6 is not. A null age, or an
        // inactive engine, skips the check entirely.
        if (defenderEngineActive && d.SignatureAgeDays is int age && age >= ctx.T("defenderSigOldDays", 7))
            ctx.Add("sec.defender.outdated", null, new Dictionary<string, object> { ["days"] = age }, measured: $"{age} j", source: "MSFT_MpComputerStatus.AntivirusSignatureAge");

        // Exclusions: taken as a whole, NOT one finding per entry. Each one is normal in isolation
        // (Steam, Visual Studio, game dirs) — only the combination is interesting, and a separate
        // present-tense "exclusion added" line is exactly the wrong tense for old data.
        var exclusions = d.ExclusionPaths
            .Where(IsDangerousExclusion)
            .Concat(d.ExclusionExtensions.Where(e => new[] { "exe", "dll", "ps1", "bat", "cmd", "vbs", "scr", "js" }
                .Contains(e.Trim('.').ToLowerInvariant())))
            .Concat(d.ExclusionProcesses.Where(p => p.Contains("powershell", StringComparison.OrdinalIgnoreCase)
                || p.Contains("cmd.exe", StringComparison.OrdinalIgnoreCase)
                || p.Contains("rundll32", StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // Exclusions that match the dangerous tests give one finding listing just those entries.
        // Extensions are compared without dots and in lowercase, so ".EXE" matches "exe".
        // Otherwise any exclusions at all give an informational finding with every entry as
        // evidence.
        if (exclusions.Count > 0)
            ctx.Add("sec.defender.exclusions", null, new Dictionary<string, object> { ["count"] = exclusions.Count }, source: "MSFT_MpPreference", evidence: exclusions);
        else if (d.ExclusionPaths.Count + d.ExclusionProcesses.Count + d.ExclusionExtensions.Count > 0)
            ctx.Add("sec.defender.exclusions.info", null, new Dictionary<string, object> { ["count"] = d.ExclusionPaths.Count + d.ExclusionProcesses.Count + d.ExclusionExtensions.Count },
                source: "MSFT_MpPreference",
                evidence: d.ExclusionPaths.Concat(d.ExclusionProcesses).Concat(d.ExclusionExtensions));

        // The count and names come from the last 30 days of detections, as the source label
        // states.
        if (d.RecentThreats > 0)
            ctx.Add("sec.threats", null, new Dictionary<string, object> { ["count"] = d.RecentThreats }, evidence: d.ThreatNames, source: "MSFT_MpThreatDetection (30 j)");

        // Firewall
        var fwProfiles = new List<string>();
        // Only an explicit false counts, so a profile whose state is unknown (null) is not
        // reported as off.
        if (sec.Firewall.Domain == false) fwProfiles.Add("Domaine");
        if (sec.Firewall.Private == false) fwProfiles.Add("Privé");
        if (sec.Firewall.Public == false) fwProfiles.Add("Public");
        // A disabled Domain profile alone stays Info. A disabled Public or Private profile makes
        // the finding a Warning.
        if (fwProfiles.Count > 0)
            ctx.Add("sec.firewall.off", null, new Dictionary<string, object> { ["profiles"] = string.Join(", ", fwProfiles) },
                source: @"HKLM\SYSTEM\CurrentControlSet\Services\SharedAccess\Parameters\FirewallPolicy",
                severity: sec.Firewall.Public == false || sec.Firewall.Private == false ? Severity.Warning : Severity.Info);

        // UAC / SmartScreen — only objectively weakened settings, never the stock default.
        if (sec.UacEnabled == false)
            ctx.Add("sec.uac.off", source: "EnableLUA");
        else if (sec.UacLevel == 0)
            ctx.Add("sec.uac.never", source: "ConsentPromptBehaviorAdmin");

        // As with UAC, only an explicit false is reported and an unknown state is ignored.
        if (sec.SmartScreenEnabled == false)
            ctx.Add("sec.smartscreen.off", source: @"SmartScreenEnabled / EnableSmartScreen");

        // Persistence entries that look dangerous
        var software = ctx.Report.Software;
        var suspiciousPersistence = new List<string>();
        if (software is not null)
        {
            // Each evidence line carries its category, command and suspicion reasons, so startup
            // entries and scheduled tasks can share one finding.
            suspiciousPersistence.AddRange(software.Startup.Where(s => s.Suspicious).Select(s => $"[Démarrage] {s.Name} → {s.Command} ({string.Join(", ", s.SuspicionReasons)})"));
            suspiciousPersistence.AddRange(software.ScheduledTasks.Where(t => t.Suspicious).Select(t => $"[Tâche] {t.Path} → {t.Action} ({string.Join(", ", t.SuspicionReasons)})"));
        }
        if (suspiciousPersistence.Count > 0)
        {
            // Severity and ReinstallWeight share the same threshold (default 3). Three suspicious
            // entries give Critical with weight 8, and two give Warning with weight 3.
            var persistence = ctx.Add("sec.persistence", null, new Dictionary<string, object> { ["count"] = suspiciousPersistence.Count },
                source: "Run/RunOnce, dossiers Démarrage, Planificateur de tâches", evidence: suspiciousPersistence,
                severity: suspiciousPersistence.Count >= ctx.T("persistenceCritCount", 3) ? Severity.Critical : Severity.Warning);
            persistence.ReinstallWeight = suspiciousPersistence.Count >= ctx.T("persistenceCritCount", 3) ? 8 : 3;
        }

        // Cracks / piracy footprint
        var strongCracks = sec.Cracks.Where(c => StrongCrackKinds.Contains(c.Kind)).ToList();
        // "download" and "torrent" are weak traces, while "browser" entries are only visits to
        // crack sites.
        var weakCracks = sec.Cracks.Where(c => c.Kind is "download" or "torrent").ToList();
        var siteCracks = sec.Cracks.Where(c => c.Kind == "browser").ToList();

        // When any strong or weak trace exists, site visits are folded into weakCracks. They then
        // appear as evidence lines and add to the count of the downloads finding. For example, 0
        // strong, 1 torrent and 2 browser entries give sec.crack.downloads with count 3.
        if (strongCracks.Count + weakCracks.Count > 0)
        {
            weakCracks.AddRange(siteCracks);
        }
        else if (siteCracks.Count > 0)
        {
            // A separate site finding is produced only when site visits are the sole trace.
            ctx.Add("sec.crack.sites", null, new Dictionary<string, object> { ["count"] = siteCracks.Count, ["examples"] = string.Join(", ", siteCracks.Select(c => c.Label).Take(3)) },
                evidence: siteCracks.Select(c => c.Label), source: "Historiques des navigateurs (seuls les sites de cracks sont recherchés)");
        }

        // The lines are fully self-describing ("[Category] what — where"), so no owning header needed.
        string Examples(IEnumerable<CrackEvidence> items) => string.Join(", ",
            items.Select(c => c.Kind is "game" or "repack" && c.Path is not null
                              ? Path.GetFileName(c.Path.TrimEnd('\\'))
                              : c.Label)
                 .Distinct()
                 .Take(3));
        static string Line(CrackEvidence c) =>
            $"[{CrackKindName(c.Kind)}] {c.Label}" + (c.Path is not null ? $" — {c.Path}" : "");

        // The count covers strong traces only, but the evidence appends every weak and merged site
        // line after them. The weight of 10 is set on the returned finding.
        if (strongCracks.Count > 0)
            ctx.Add("sec.crack.present", null, new Dictionary<string, object> { ["count"] = strongCracks.Count, ["examples"] = Examples(strongCracks) },
                    evidence: strongCracks.Concat(weakCracks).Select(Line),
                    source: "Dossiers d'installation et de sauvegarde, signatures des programmes, Steam, pare-feu, Prefetch/BAM (programmes lancés), programmes installés, Microsoft Defender, fichier hosts")
                .ReinstallWeight = 10;
        else if (weakCracks.Count > 0)
            ctx.Add("sec.crack.downloads", null, new Dictionary<string, object> { ["count"] = weakCracks.Count, ["examples"] = Examples(weakCracks) },
                evidence: weakCracks.Select(Line),
                source: "Téléchargements et Bureau, clients torrent, historiques des navigateurs (sites de cracks uniquement)");

        // Hosts file / proxy
        var net = ctx.Report.Network;
        if (net is not null)
        {
            // Each entry is checked for any sensitive domain from the rules by case-insensitive
            // substring match. If one matches, only the hijack finding is produced.
            var sensitive = net.HostsEntries.Where(h => ctx.Rules.Lists.SensitiveHostsDomains.Any(dom => h.Contains(dom, StringComparison.OrdinalIgnoreCase))).ToList();
            if (sensitive.Count > 0)
            {
                ctx.Add("sec.hosts.hijack", null, new Dictionary<string, object> { ["count"] = sensitive.Count }, evidence: sensitive, source: @"C:\Windows\System32\drivers\etc\hosts");
            }
            else
            {
                // An entry whose first space-separated token is a loopback or null address only
                // blocks a name, so it is ignored. Any other target address is reported as a
                // modification.
                var nonBlocking = net.HostsEntries.Where(h => h.Split(' ')[0] is not ("127.0.0.1" or "0.0.0.0" or "::1" or "::" or "0:0:0:0:0:0:0:1")).ToList();
                if (nonBlocking.Count > 0)
                    ctx.Add("sec.hosts.modified", null, new Dictionary<string, object> { ["count"] = nonBlocking.Count }, evidence: nonBlocking, source: @"C:\Windows\System32\drivers\etc\hosts");
            }

            // A PAC URL alone is enough to report. The shown value prefers Server, and missing
            // parts appear as empty strings in the evidence.
            if (net.Proxy.Enabled || !string.IsNullOrEmpty(net.Proxy.AutoConfigUrl))
                ctx.Add("sec.proxy", null, new Dictionary<string, object> { ["proxy"] = net.Proxy.Server ?? net.Proxy.AutoConfigUrl }, evidence: new[] { net.Proxy.Server ?? "", net.Proxy.AutoConfigUrl ?? "", net.Proxy.WinHttpProxy ?? "" },
                    source: @"Internet Settings (HKCU)");
        }

        // Browser extensions with known adware/malware IDs
        if (software is not null)
        {
            foreach (var ext in software.BrowserExtensions.Where(e => e.FlaggedAs is not null))
            {
                // The rule is found by matching its Id to the FlaggedAs value. Without a rule the
                // reason is an empty LocText, and the name falls back to the extension Id.
                var rule = ctx.Rules.Lists.BrowserExtensions.FirstOrDefault(r => r.Id == ext.FlaggedAs);
                ctx.Add("sec.extension.flagged", ext.Browser + ":" + ext.Id, new Dictionary<string, object>
                {
                    ["name"] = ext.Name ?? ext.Id,
                    ["browser"] = ext.Browser,
                    ["reason"] = rule?.Reason ?? new LocText()
                }, measured: $"{ext.Browser} / {ext.Profile} / {ext.Id}", source: "Dossier Extensions du navigateur");
            }
        }
    }

    /// <summary>
    /// Matches when a contains the first word of b, ignoring case. For example, a="Avast Free
    /// Antivirus" and b="Avast Antivirus" match on "Avast".
    /// </summary>
    private static bool Similar(string a, string b)
    {
        var firstWord = b.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? b;
        return a.Contains(firstWord, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsDangerousExclusion(string path)
    {
        // Trimming the trailing backslash makes "C:\" become "c:". Its length of 2 means an
        // exclusion of a whole drive root counts as dangerous.
        var p = path.Trim().TrimEnd('\\').ToLowerInvariant();
        if (p.Length <= 2) return true; // "C" or "\" or empty
        if (p is @"c:\windows" or @"c:\users" or @"c:\program files" or @"c:\program files (x86)" or @"c:\programdata")
            return true;
        // Besides the exact roots, any temp folder and any path ending in AppData, Downloads
        // (English or French name), Desktop or System32 is treated as dangerous.
        return p.Contains(@"\temp") || p.Contains("%temp%")
            || p.EndsWith(@"\appdata") || p.EndsWith(@"\appdata\local") || p.EndsWith(@"\appdata\roaming")
            || p.EndsWith(@"\downloads") || p.EndsWith(@"\téléchargements") || p.EndsWith(@"\desktop")
            || p.EndsWith(@"\system32");
    }

    /// <summary>
    /// Maps a crack kind to the French label used in evidence lines. Unknown kinds are returned
    /// unchanged.
    /// </summary>
    private static string CrackKindName(string kind) => kind switch
    {
        "game" => "Jeu ou logiciel cracké",
        "tool" => "Activateur",
        "patched" => "Programme modifié",
        "injected" => "Steam modifié",
        "firewall" => "Pare-feu",
        "executed" => "Lancé sur ce PC",
        "repack" => "Repack",
        "jetbrains" => "JetBrains",
        "defender" => "Détection Defender",
        "exclusion" => "Exclusion antivirus",
        "hosts" => "Fichier hosts",
        "download" => "Téléchargement",
        "torrent" => "Torrent",
        "browser" => "Navigateur",
        _ => kind
    };
}
