using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using RallaTia.Collectors.Native;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Config;
using RallaTia.Core.Model;

namespace RallaTia.Stress;

/// <summary>
/// Surveillance d'un stress test : temps réel (capteurs toutes les secondes), alertes (WHEA/TDR
/// en direct), échantillons.
/// </summary>
public sealed class StressGuard : IDisposable
{
    private readonly SensorHub _sensors;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private readonly CancellationTokenSource _stop = new();
    private readonly EventLogWatcher? _watcher;
    private readonly Task _loop;
    private CancellationTokenSource _phase;
    private readonly CancellationToken _userToken;
    private volatile string? _reason;
    private volatile string? _detail;

    /// <summary>Phase courante — étiquette de l'échantillon.</summary>
    public string? CurrentPhase { get; private set; }
    public List<StressSample> Timeline { get; } = [];
    /// <summary>FPS courant — fourni par l'appelant si une charge graphique tourne.</summary>
    public Func<double?>? Fps { get; set; }
    /// <summary>Notifié à chaque échantillon — progression visible.</summary>
    public Action<StressSample>? OnSample { get; set; }

    /// <summary>Jeton de la phase courante — aborter coupe la charge.</summary>
    public CancellationToken Token => _phase.Token;
    public string? AbortReason => _reason;
    public string? AbortDetail => _detail;
    public double Elapsed => Math.Round(_clock.Elapsed.TotalSeconds, 1);

    public StressGuard(SensorHub sensors, CancellationToken userToken)
    {
        _sensors = sensors;
        _userToken = userToken;
        _phase = CancellationTokenSource.CreateLinkedTokenSource(userToken);
        try
        {
            const string filter = "*[System[Provider[@Name='Microsoft-Windows-WHEA-Logger'] or " +
                                  "(Provider[@Name='Display'] and EventID=4101) or " +
                                  "(Provider[@Name='nvlddmkm'] and (EventID=13 or EventID=14 or EventID=153))]]";
            _watcher = new EventLogWatcher(new EventLogQuery("System", PathType.LogName, filter));
            _watcher.EventRecordWritten += (_, e) =>
            {
                if (e.EventRecord is null) return;
                using (e.EventRecord)
                {
                    if (e.EventRecord.ProviderName == "Microsoft-Windows-WHEA-Logger")
                    {
                        // Event 17 at warning level or less severe is a corrected error and does
                        // not stop the test.
                        if (e.EventRecord.Id == 17 && e.EventRecord.Level >= 3) return; // corrigée
                        Abort("aborted-whea", $"WHEA {e.EventRecord.Id}");
                    }
                    else Abort("aborted-tdr", $"{e.EventRecord.ProviderName} {e.EventRecord.Id}");
                }
            };
            _watcher.Enabled = true;
        }
        catch { _watcher = null; }
        _loop = Task.Run(Loop);
    }

    /// <summary>Nouvelle phase — jeton et cause d'arrêt remis à zéro.</summary>
    public void BeginPhase(string id)
    {
        _phase.Dispose();
        // Linked to the user token so a user cancel also stops the phase.
        _phase = CancellationTokenSource.CreateLinkedTokenSource(_userToken);
        _reason = null;
        _detail = null;
        CurrentPhase = id;
    }

    /// <summary>
    /// Sans batterie (ordi de bureau), « aborted-battery » n'est jamais déclenché.
    /// Retourne le problème, ou null.
    /// </summary>
    public static string? BatteryProblem()
    {
        var bat = new Kernel32.SYSTEM_POWER_STATUS();
        if (!Kernel32.GetSystemPowerStatus(ref bat)) return null;
        if (bat.BatteryFlag == 128) return null; // pas de batterie
        if (bat.ACLineStatus == 0) return "Le PC est sur batterie : branchez le chargeur pour lancer les stress tests.";
        // 255 means the charge level is unknown and is not treated as low.
        if (bat.BatteryLifePercent != 255 && bat.BatteryLifePercent < BuildConfig.StressMinBatteryPercent)
            return $"Batterie à {bat.BatteryLifePercent} % : laissez-la charger au-dessus de {BuildConfig.StressMinBatteryPercent} %.";
        return null;
    }

    /// <summary>Arrêt dur anti-fumée — idempotent, 1ère cause gagne.</summary>
    public void Abort(string reason, string? detail = null)
    {
        // Detail is written before reason so that anyone who sees a non-null reason also sees its
        // detail.
        // The lock makes the first cause win whole, even when two threads abort at once.
        lock (_stop)
        {
            if (_reason != null) return;
            _detail = detail;
            _reason = reason;
        }
        try { _phase.Cancel(); } catch { }
    }

    private async Task Loop()
    {
        while (!_stop.IsCancellationRequested)
        {
            try
            {
                // Any failure here skips only this second's sample.
                var s = _sensors.Read();
                var x = new StressSample
                {
                    T = Elapsed, Phase = CurrentPhase,
                    CpuTemp = s.CpuTempC is { } t1 ? Math.Round(t1, 1) : null,
                    GpuTemp = s.GpuTempC is { } t2 ? Math.Round(t2, 1) : null,
                    Load = s.CpuLoad is { } l ? Math.Round(l, 1) : null,
                    ClockPct = s.CpuLimitPercent is { } c ? Math.Round(c, 1) : null,
                    CpuMhz = s.CpuMhz, CoreMhz = s.CoreMhz.Count > 0 ? s.CoreMhz : null,
                    CpuPowerW = s.CpuPowerW, GpuPowerW = s.GpuPowerW, FanRpm = s.FanRpm,
                    Fps = Fps?.Invoke() is { } fp ? Math.Round(fp, 1) : null,
                };
                lock (Timeline) Timeline.Add(x);
                OnSample?.Invoke(x);
                // A null temperature compares false, so a missing sensor never aborts.
                if (s.CpuTempC >= BuildConfig.CpuEmergencyTempC) Abort("aborted-temperature", $"CPU {s.CpuTempC:0} °C");
                else if (s.GpuTempC >= BuildConfig.GpuEmergencyTempC) Abort("aborted-temperature", $"GPU {s.GpuTempC:0} °C");
                var bat = BatteryProblem();
                if (bat != null) Abort("aborted-battery", bat);
            }
            catch { /* capteur absent — on continue */ }
            // Waiting on _stop lets Dispose end the loop without a full second's delay.
            try { await Task.Delay(1000, _stop.Token); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Résumé du résultat : stats sur la fenêtre de la phase, statut d'abort qui gagne.</summary>
    public void Fill(StressResult r, bool gpuPhase)
    {
        List<StressSample> s;
        // The window is inclusive at both ends; the copy is taken under the lock because Loop adds
        // samples concurrently.
        lock (Timeline) s = Timeline.Where(x => x.T >= r.StartT && x.T <= r.EndT).ToList();
        if (s.Count == 0) return;
        r.MaxTempC = Max(s, x => x.CpuTemp);
        r.MaxGpuTempC = Max(s, x => x.GpuTemp);
        r.AvgTempC = Avg(s.Select(x => gpuPhase ? x.GpuTemp : x.CpuTemp));
        r.AvgCpuMhz = Avg(s.Select(x => x.CpuMhz));
        r.MaxCpuMhz = Max(s, x => x.CoreMhz is { } cores ? cores.Max() : x.CpuMhz);
        // Samples below 99.5 % of the clock limit count as limited; 12 of 60 gives ThrottlePercent
        // 20.0.
        var active = s.Where(x => x.ClockPct.HasValue && x.ClockPct.Value < 99.5).ToList();
        if (s.Any(x => x.ClockPct != null))
            r.ThrottlePercent = Math.Round(active.Count * 100.0 / s.Count, 1);
        // Throttling — par phase, jamais "charge haute vu depuis une autre phase".
        var highTemps = _sensors.CpuTempApprox ? new List<double>() :
            active.Select(x => x.CpuTemp).Where(t => t != null).Select(t => t!.Value).ToList();
        // Non-GPU phases count as not hot; a GPU phase without GPU temperature is unknown.
        bool? gpuHot = gpuPhase ? (r.MaxGpuTempC is { } g ? g >= 83d : null) : false;
        if (r.Id is "gpu" or "gpu-bench")
        {
            r.ThermalThrottling = gpuHot;
            r.PowerLimited = null;
        }
        else if (s.Any(x => x.ClockPct != null))
        {
            bool? throttled = active.Count == 0 ? false
                : highTemps.Count == 0 ? null : highTemps.Max() >= 88;
            // Lifted bool? OR: true | null is true, false | null is null, so a hot GPU phase wins
            // over an unknown CPU verdict.
            r.ThermalThrottling = throttled | gpuHot;   // phase chaude + phase CPU → le pire gagne
            // Integer division: with 60 samples, more than 6 must be clock-limited before power
            // limiting is judged; staying under 78 °C while limited points to power, not heat.
            r.PowerLimited = active.Count > s.Count / 10
                ? (highTemps.Count == 0 ? null : highTemps.Max() < 78)
                : false;
        }
        // Horloge tenue — début vs fin de la fenêtre, 5 premières secondes exclues.
        var core = s.Where(x => x.T >= r.StartT + 5).ToList();
        if (core.Count >= 10)
        {
            // A fifth of the window, at least 2 samples; 30 samples compare the first 6 with the
            // last 6.
            int n = Math.Max(2, core.Count / 5);
            // GPU phases use frame rate as the clock measure.
            Func<StressSample, double?> clkOf = gpuPhase ? x => x.Fps : x => x.CpuMhz;
            var first = Avg(core.Take(n).Select(clkOf));
            var last = Avg(core.TakeLast(n).Select(clkOf));
            // Held if the end keeps 95 % of the start: a 4000 MHz start needs at least 3800. A
            // zero or null start gives no verdict.
            if (first is > 0 && last != null) r.ClockHeld = last >= first * 0.95;
        }
        // aborted-* l'emporte : une chauffe qui a tenu n'est pas un PASS.
        if (_reason != null)
        {
            r.Outcome = _reason;
            r.Detail = _detail;
        }
    }

    private static double? Max(IEnumerable<StressSample> s, Func<StressSample, double?> f)
    {
        // NaN marks "no values" so Max does not throw on an empty sequence and the result becomes
        // null.
        var m = s.Select(f).Where(v => v.HasValue).Select(v => v!.Value).DefaultIfEmpty(double.NaN).Max();
        return double.IsNaN(m) ? null : m;
    }

    internal static double? Avg(IEnumerable<double?> v)
    {
        var a = v.Where(x => x.HasValue).Select(x => x!.Value).DefaultIfEmpty(double.NaN).Average();
        return double.IsNaN(a) ? null : Math.Round(a, 1);
    }

    public void Dispose()
    {
        _stop.Cancel();
        try { _loop.Wait(2000); }
        catch { }
        if (_watcher != null) { _watcher.Enabled = false; _watcher.Dispose(); }
        _phase.Dispose();
        _stop.Dispose();
    }
}
