using System;
using System.Linq;
using System.Management;
using Microsoft.Win32;
using System.Threading;
using RallaTia.Core.Modules;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;

namespace RallaTia.Collectors;

/// <summary>
/// Facteurs qui influencent le jeu : rafraîchissement, PCIe dégradé, XMP, VBS/HVCI,
/// plan d'alimentation, planification GPU matérielle, Game DVR, curseur.
/// </summary>
public sealed class GamingCollector : CollectorBase
{
    public override string Id => ModuleIds.Gaming;
    public override TimeSpan Estimate => TimeSpan.FromSeconds(2);

    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        var g = new GamingInfo();
        ctx.Report.Gaming = g;

        // Game Bar (mode Jeu) : valeur absente = activé par défaut
        var mode = Reg.Int(RegistryHive.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled");
        // An absent value or 1 means on. Any other value means off.
        g.GameMode = !mode.HasValue || mode.Value == 1;

        // Planification GPU matérielle (HAGS)
        var hags = Reg.Int(RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode");
        // Only exactly 2 counts as enabled. An absent value gives false.
        g.Hags = hags == 2;
        // This needs build 19041 or later and a dedicated GPU with no error code. A missing Os or
        // Hardware section gives false.
        g.HagsSupported = ctx.Report.Os?.Build >= 19041
            && (ctx.Report.Hardware?.Gpus.Any(x => !x.IsIntegrated && x.ErrorCode is null or 0) ?? false);

        // Game DVR
        var dvr = Reg.Int(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "AppCaptureEnabled");
        var hist = Reg.Int(RegistryHive.CurrentUser, @"Software\Microsoft\Windows\CurrentVersion\GameDVR", "HistoricalCaptureEnabled");
        // Both values must be exactly 1. If either is absent the result is false.
        g.GameDvrBackgroundRecording = dvr == 1 && hist == 1;

        // Accélération du curseur
        string? speed = Reg.Str(RegistryHive.CurrentUser, @"Control Panel\Mouse", "MouseSpeed");
        // An absent value means off. Any value other than "0" means on, so "1" and "2" both count.
        g.MouseAcceleration = speed is not null && speed != "0";

        // Sécurité basée sur la virtualisation
        g.VbsRunning = ctx.Report.Os?.Vbs.Running;
        g.HvciRunning = ctx.Report.Os?.Vbs.HvciRunning;

        g.XmpLikelyDisabled = ctx.Report.Hardware?.Memory.XmpLikelyDisabled;
        g.DualChannelLikely = ctx.Report.Hardware?.Memory.DualChannelLikely;
        g.PowerPlan = ctx.Report.Thermal?.PowerPlan.Name;

        foreach (var d in ctx.Report.Hardware?.Displays ?? new())
            if (d.MaxRefreshHz - d.CurrentRefreshHz >= 10)
                g.RefreshRateMismatches.Add($"{d.Name ?? "Écran"} : {d.CurrentRefreshHz} Hz utilisés sur {d.MaxRefreshHz} Hz possibles ({d.Width}x{d.Height})");

        foreach (var x in ctx.Report.Hardware?.Gpus ?? new())
            if (x.PcieLinkDegraded == true)
                g.PcieDegraded.Add($"{x.Name} : {x.PcieCurrentLink} au lieu de {x.PcieMaxLink}");
    }
}
