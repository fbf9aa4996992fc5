/*
 * Runs the analysis engine with the embedded rules pack on a hand-built report full of problems,
 * then checks the findings it produces, their French and English texts, the critical-first sort,
 * the capped score, the rules version stamp and the reinstall advice. Further tests isolate the
 * pieces behind that pipeline: score weighting and caps, reinstall thresholds, correlation of
 * stress and integrity results, recovery from a failing analyzer, duplicate finding keys, rules
 * and envelope signatures, the JSON round trip and frame-time statistics. RulesProvider.Current is
 * static state shared by every test, and the signature test checks that a foreign payload does not
 * replace it.
 */
using System.Security.Cryptography;
using System.Text;
using RallaTia.Core;
using RallaTia.Core.Analysis;
using RallaTia.Core.Crypto;
using RallaTia.Core.Model;

namespace RallaTia.Tests;

public class CoreTests
{
    /// <summary>
    /// Each section carries one problem for a rule to catch: 4 GiB of RAM (4L &lt;&lt; 30 bytes), a
    /// 256 GiB system drive with 3 GiB free, two crashes with the same stop code inside the 30-day
    /// lookback, game mode off, and build 17763 Professional.
    /// </summary>
    private static DiagReport ProblemReport() => new()
    {
        Hardware = new HardwareInfo { Memory = new MemoryInfo { TotalBytes = 4L << 30 } },
        Storage = new StorageInfo
        {
            Volumes = { new VolumeInfo { Letter = "C", SizeBytes = 256L << 30, FreeBytes = 3L << 30, FreePercent = 1.2, DriveType = "Fixed", IsSystem = true } },
        },
        Stability = new StabilityInfo
        {
            LookbackDays = 30,
            Bsods = { new BsodEntry { StopCode = "0x0000001A", TimeUtc = DateTime.UtcNow.AddDays(-2) },
                      new BsodEntry { StopCode = "0x0000001A", TimeUtc = DateTime.UtcNow.AddDays(-1) } },
        },
        Gaming = new GamingInfo { GameMode = false },
        Os = new OsInfo { Build = 17763, Edition = "Professional" },
    };

    [Fact]
    public void Analysis_turns_a_report_into_localized_findings_a_score_and_advice()
    {
        var report = ProblemReport();
        AnalysisEngine.Run(report, RulesProvider.Current);

        // Single also proves that the RAM rule fires only once.
        var ram = report.Findings.Single(f => f.Id == "hw.ram.verylow");
        Assert.Equal(Severity.Critical, ram.Severity);
        Assert.Equal("hardware", ram.Category);
        // The measured amount is formatted per language: "Go" in the French text, "GB" in the
        // English one.
        Assert.Contains("4 Go", ram.Title.Get("fr"));
        Assert.Contains("4 GB", ram.Title.Get("en"));
        Assert.True(ram.Penalty > 0);
        // Key joins the rule id and the volume letter, so a finding raised per volume stays
        // distinct for each drive.
        var space = report.Findings.Single(f => f.Key == "storage.space.critical:C");
        Assert.Contains("3 GB", space.Title.Get("en"));
        var bsod = report.Findings.Single(f => f.Id == "stab.bsod");
        Assert.Equal(Severity.Critical, bsod.Severity);
        // The count of two crashes from the stability section appears in the title.
        Assert.Contains("2", bsod.Title.Get("en"));
        // The embedded pack names the stop code and explains it instead of the fallback.
        Assert.Contains("MEMORY_MANAGEMENT", bsod.Title.Get("en"));
        Assert.Contains("memory", bsod.Simple.Get("en"));
        Assert.DoesNotContain("Uncommon", bsod.Simple.Get("en"));
        // Windows 10 1809 Pro left support in 2020.
        Assert.Contains("10/11/2020", report.Findings.Single(f => f.Id == "os.unsupported").Simple.Get("fr"));
        // FixId links the finding to a fix id from the safe fixes list.
        Assert.Equal("fix.gamemode", report.Findings.Single(f => f.Id == "perf.gamemode.off").FixId);
        // Sorted critical first, score capped by the criticals, rules version stamped.
        Assert.Equal(Severity.Critical, report.Findings[0].Severity);
        Assert.NotNull(report.Score);
        // Several criticals (RAM, crashes) lower the global score to at most the many-critical
        // cap, whatever the category averages are.
        Assert.True(report.Score!.Global <= RulesProvider.Current.Score.CapWithManyCritical);
        Assert.Equal("many-critical", report.Score.CapReason);
        Assert.Equal(RulesProvider.Current.Version, report.Meta.RulesVersion);
        Assert.NotNull(report.Reinstall);
        // An empty Errors list means no analyzer threw on this report.
        Assert.Empty(report.Errors);
    }

    [Fact]
    public void Every_finding_of_the_embedded_pack_has_both_languages_and_a_known_category()
    {
        // The French title, English title and English simple text are required for every
        // definition. The French simple text is not checked here.
        foreach (var (id, def) in RulesProvider.Current.Findings)
        {
            Assert.False(string.IsNullOrWhiteSpace(def.Title.GetValueOrDefault("fr")), id);
            Assert.False(string.IsNullOrWhiteSpace(def.Title.GetValueOrDefault("en")), id);
            Assert.False(string.IsNullOrWhiteSpace(def.Simple.GetValueOrDefault("en")), id);
            Assert.Contains(def.Category, Categories.All);
        }
    }

    [Fact]
    public void Scoring_weights_categories_and_caps_on_criticals()
    {
        // Hardware counts twice in the weighted average. One critical caps the score at 60, and
        // two or more cap it at 40.
        var s = new ScoreSettings { CategoryWeights = { ["hardware"] = 2 }, CapWithCritical = 60, ManyCriticalCount = 2, CapWithManyCritical = 40 };
        // Each finding's Id is its category plus its penalty, for example "hardware45".
        Finding F(string cat, int pen, Severity sev) => new() { Id = cat + pen, Category = cat, Penalty = pen, Severity = sev };

        var warn = Scoring.Compute([F("hardware", 45, Severity.Warning)], s);
        // hardware 55 at weight 2, seven others at 100: (110 + 700) / 9 = 90.
        Assert.Equal(90, warn.Global);
        Assert.Null(warn.CapReason);

        // A critical with zero penalty leaves every category at 100, yet the single-critical cap
        // still brings the global score down to 60.
        var one = Scoring.Compute([F("network", 0, Severity.Critical)], s);
        Assert.Equal(60, one.Global);
        Assert.Equal("critical", one.CapReason);

        // The network penalty of 120 clamps that category to 0, and the recorded deduction is 100,
        // not 120. The average would be (200 + 0 + 95 + 500) / 9 ≈ 88, but two criticals reach
        // ManyCriticalCount, so the score is capped to 40.
        var many = Scoring.Compute([F("network", 120, Severity.Critical), F("storage", 5, Severity.Critical)], s);
        Assert.Equal(0, many.Categories["network"]);
        Assert.Equal(100, many.Deductions.Single(d => d.Category == "network").Points);
        Assert.Equal(40, many.Global);
        Assert.Equal("many-critical", many.CapReason);
    }

    [Fact]
    public void Reinstall_is_advised_from_the_weights_or_a_forcing_finding()
    {
        var report = new DiagReport
        {
            Findings = { new Finding { Id = "a", ReinstallWeight = 6 }, new Finding { Id = "b", ReinstallWeight = 3 } },
            Software = new SoftwareInfo { Programs = { new InstalledProgram { Name = "Tool", Publisher = "Vendor" } } },
        };
        // The weights add up to 6 + 3 = 9. A threshold of 10 is not reached, while 9 is, so
        // reaching the threshold exactly counts.
        Assert.False(ReinstallAdvisor.Evaluate(report, 10).Recommended);
        var advice = ReinstallAdvisor.Evaluate(report, 9);
        Assert.True(advice.Recommended);
        // The reasons keep the order of the findings, and each installed program is listed by
        // name.
        Assert.Equal(["a", "b"], advice.Reasons);
        Assert.Equal(["Tool"], advice.ProgramsToReinstall);
        // A finding that forces reinstall makes the advice positive even when the weights are far
        // below a threshold of 100.
        report.Findings.Add(new Finding { Id = "c", ForcesReinstall = true });
        Assert.True(ReinstallAdvisor.Evaluate(report, 100).Recommended);
    }

    [Fact]
    public void Stress_errors_and_a_fast_memory_profile_correlate_into_instability()
    {
        // The report holds 32 GiB at 6000 MT/s with XMP not flagged as disabled, three RAM stress
        // errors, a CPU phase aborted at 96 °C, a corrupt SFC result and a clean chkdsk.
        var report = new DiagReport
        {
            Hardware = new HardwareInfo { Memory = new MemoryInfo { TotalBytes = 32L << 30, XmpLikelyDisabled = false, ConfiguredSpeedMts = 6000 } },
            Stress = new StressInfo { Phases = { new StressResult { Id = "ram", Name = "RAM", Ran = true, Errors = 3, Outcome = "aborted-error" },
                                                 new StressResult { Id = "cpu-multi", Name = "CPU", Ran = true, Outcome = "aborted-temperature", Detail = "CPU 96 °C", MaxTempC = 96 } } },
            Tests = new ActiveTestsInfo { Sfc = new IntegrityResult { Outcome = "corrupt" }, Chkdsk = new IntegrityResult { Outcome = "ok" } },
        };
        AnalysisEngine.Run(report, RulesProvider.Current);
        var ids = report.Findings.Select(f => f.Id).ToList();
        Assert.Contains("stress.ram.errors", ids);
        Assert.Contains("corr.instability.overclock", ids);
        // A CPU phase aborted on temperature is raised to critical.
        Assert.Equal(Severity.Critical, report.Findings.Single(f => f.Id == "stress.cpu.temp").Severity);
        Assert.Contains("corr.cooling", ids);
        Assert.Contains("integrity.sfc", ids);
        // A chkdsk outcome of "ok" produces no chkdsk finding of any variant.
        Assert.DoesNotContain(ids, i => i.StartsWith("integrity.chkdsk"));
    }

    [Fact]
    public void A_failing_analyzer_is_recorded_and_the_others_still_run()
    {
        var report = ProblemReport();
        // A null Modules list makes nothing throw; a null section list does.
        report.Storage!.Volumes = null!;
        AnalysisEngine.Run(report, RulesProvider.Current);
        // The error is recorded under "analysis." followed by the analyzer's type name.
        Assert.Contains(report.Errors, e => e.Module == "analysis.StorageAnalyzer");
        // A finding from another analyzer is still present, so the engine goes on after one
        // analyzer throws.
        Assert.Contains(report.Findings, f => f.Id == "hw.ram.verylow");
    }

    [Fact]
    public void An_unknown_rule_still_yields_a_finding_and_duplicate_keys_keep_the_first()
    {
        // The catalog is empty, so no definition exists for the id.
        var ctx = new AnalysisContext(new DiagReport(), new RuleCatalog());
        var f = ctx.Add("x.unknown", "1", severity: Severity.Warning);
        // The same id and key "1" a second time are ignored: the first finding is kept, and the
        // "second" measurement is dropped.
        ctx.Add("x.unknown", "1", measured: "second");
        Assert.Single(ctx.Findings);
        // Without a definition, the title falls back to the rule id itself.
        Assert.Equal("x.unknown", f.Title.Get("en"));
        // The penalty comes from the default WarningPenalty of a fresh ScoreSettings.
        Assert.Equal(new ScoreSettings().WarningPenalty, f.Penalty);
    }

    [Fact]
    public void Rules_install_only_with_the_server_signature()
    {
        // A freshly generated key stands apart from the key the rules pack is checked against.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var raw = Encoding.UTF8.GetBytes("{\"version\":\"evil\"}");
        var sig = Convert.ToBase64String(key.SignData(raw, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence));
        // The signature is valid for its own key but not for the expected one, so the install is
        // refused.
        Assert.False(RulesProvider.TryInstall(raw, sig));
        // The current rules stay in place after the refusal.
        Assert.NotEqual("evil", RulesProvider.Current.Version);
    }

    [Fact]
    public void Signatures_verify_an_envelope_and_refuse_a_changed_payload()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pub = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var env = SignedEnvelope.Create("{\"ok\":true}", key, "k1");
        Assert.True(Signatures.Verify(env, pub));
        // An empty public key makes verification return false rather than throw.
        Assert.False(Signatures.Verify(env, ""));
        // The payload is replaced after signing, so the stored signature no longer matches it.
        env.Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes("{\"ok\":false}"));
        Assert.False(Signatures.Verify(env, pub));
    }

    [Fact]
    public void A_report_survives_a_json_round_trip()
    {
        var report = ProblemReport();
        AnalysisEngine.Run(report, RulesProvider.Current);
        // The JSON is written indented, with enums as lowercase strings.
        string json = Json.Serialize(report, true);
        Assert.Contains("\"severity\": \"critical\"", json);
        var back = Json.Deserialize<DiagReport>(json)!;
        Assert.Equal(report.Meta.ReportId, back.Meta.ReportId);
        Assert.Equal(report.Findings.Count, back.Findings.Count);
        Assert.Equal(report.Findings[0].Title.Get("fr"), back.Findings[0].Title.Get("fr"));
        Assert.Equal(report.Score!.Global, back.Score!.Global);
        Assert.Equal(2, back.Stability!.Bsods.Count);
    }

    [Fact]
    public void Frame_time_stats_give_average_lows_and_percentile()
    {
        // There are 990 frames of 10 ms and 10 frames of 50 ms, 10,400 ms in all for 1000 frames.
        var ms = Enumerable.Repeat(10.0, 990).Concat(Enumerable.Repeat(50.0, 10)).ToList();
        var s = FrameTimeStats.From(ms);
        // 1000 frames / 10.4 s = 96.15 fps, rounded to one decimal.
        Assert.Equal(96.2, s.AvgFps);
        // The worst 1% is the ten 50 ms frames, i.e. 20 fps. The worst 0.1% is one 50 ms frame,
        // also 20 fps.
        Assert.Equal(20, s.Low1);
        Assert.Equal(20, s.Low01);
        // The 99th percentile still lands among the 10 ms frames, giving 100 fps.
        Assert.Equal(100, s.P99);
    }
}
