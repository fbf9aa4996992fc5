using System.Text.RegularExpressions;
using RallaTia.Collectors.Native;
using RallaTia.Collectors.Sensors;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;

namespace RallaTia.Collectors;

/// <summary>Temperatures at rest, battery wear and mains state, and the active power plan.</summary>
public sealed class ThermalCollector : CollectorBase
{
    public override string Id => ModuleIds.Thermal;

    /// <summary>GUID of Windows' "Power saver" plan.</summary>
    private const string PowerSaverGuid = "a1841308-3541-4fab-bc81-f71556f20b4a";

    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        var th = ctx.Report.Thermal = new ThermalInfo();

        // Températures : le hub de l'analyse, sinon un hub natif le temps d'une lecture.
        ctx.Status(Id, "Températures", 0.1);
        ctx.Safe(Id, () =>
        {
            var hub = ctx.Sensors as SensorHub;
            using var own = hub is null ? new SensorHub(false) : null;
            hub ??= own!;
            var snap = hub.Read();
            th.CpuTempC = snap.CpuTempC;
            th.GpuTempC = snap.GpuTempC;
            th.Source = hub.Source;
            // A CPU value that came from the ACPI thermal zone is only an approximation.
            th.SensorNote = hub.CpuTempApprox && snap.CpuTempC is not null ? "acpi-approx" : hub.Note;
        });

        // Batterie : usure (capacité pleine / capacité d'origine) et secteur.
        ctx.Status(Id, "Batterie", 0.5);
        ctx.Safe(Id, () =>
        {
            var ps = new Kernel32.SYSTEM_POWER_STATUS();
            bool known = Kernel32.GetSystemPowerStatus(ref ps);
            // 128 means the PC has no battery.
            if (known && ps.BatteryFlag == 128) return;
            long? full = Wmi.TryQuery(Wmi.WmiRoot, "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity").FirstOrDefault()?.Long("FullChargedCapacity");
            long? design = Wmi.TryQuery(Wmi.WmiRoot, "SELECT DesignedCapacity FROM BatteryStaticData").FirstOrDefault()?.Long("DesignedCapacity");
            if (!known && full is null) return;
            th.Battery = new BatteryInfo
            {
                FullChargeCapacityMwh = full, DesignCapacityMwh = design,
                WearPercent = full is > 0 && design is > 0 ? Math.Round(Math.Max(0, 100 - 100.0 * full.Value / design.Value), 1) : null,
                OnAc = known && ps.ACLineStatus is 0 or 1 ? ps.ACLineStatus == 1 : null,
            };
        });

        ctx.Status(Id, "Mode d'alimentation", 0.8);
        ctx.Safe(Id, () => th.PowerPlan = PowerPlan(ct));
    }

    /// <summary>The active plan from "powercfg /getactivescheme"; empty when its output names no plan.</summary>
    public static PowerPlanInfo PowerPlan(CancellationToken ct)
    {
        var r = ProcessRunner.RunAsync(ProcessRunner.Sys("powercfg.exe"), "/getactivescheme", TimeSpan.FromSeconds(15), ct,
            null, null, true).GetAwaiter().GetResult();
        // "Power Scheme GUID: 381b4222-f694-41f0-9685-ff5bb260df2e  (Balanced)", whatever the language.
        var m = Regex.Match(r.StdOut, @"([0-9a-fA-F]{8}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{4}-[0-9a-fA-F]{12})\s*(?:\((.*)\))?");
        if (r.ExitCode != 0 || !m.Success) return new PowerPlanInfo();
        string guid = m.Groups[1].Value.ToLowerInvariant();
        return new PowerPlanInfo
        {
            Guid = guid,
            Name = m.Groups[2].Success ? m.Groups[2].Value.Trim() : null,
            IsPowerSaver = guid == PowerSaverGuid,
        };
    }
}
