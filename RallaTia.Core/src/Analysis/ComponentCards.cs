/*
 * Rebuilds the hardware card list from scratch on each call. It adds a CPU card when the CPU is
 * named, one card per named non-virtual GPU, then either a laptop card or a motherboard card.
 * Every card passes through Add, which slugs the component name and picks the catalog image whose
 * slug is the longest whole-segment match. Nothing happens when the report has no hardware
 * section.
 */
using System.Text.RegularExpressions;
using RallaTia.Core.Config;
using RallaTia.Core.Model;

namespace RallaTia.Core.Analysis;

/// <summary>Builds the component cards (CPU, GPUs, motherboard or laptop) and picks their catalog picture.</summary>
public static class ComponentCards
{
    public static void Build(DiagReport report, RuleCatalog rules)
    {
        var hw = report.Hardware;
        if (hw is null) return;
        // Clearing first stops repeated Build calls from duplicating cards.
        hw.Cards.Clear();
        var images = HardwareCatalog.Items(rules);

        if (!string.IsNullOrWhiteSpace(hw.Cpu.Name))
            Add(hw, images, "cpu", hw.Cpu.Name!, hw.Cpu.Manufacturer,
                $"{hw.Cpu.Cores} cores / {hw.Cpu.Threads} threads",
                hw.Cpu.BaseClockMhz is { } mhz ? $"{mhz} MHz" : null);
        // A GPU is dropped if either its flag or the name/PnP heuristic marks it virtual.
        foreach (var g in hw.Gpus.Where(g => !g.IsVirtual && !GpuInfo.LooksVirtual(g.Name, g.PnpId) && !string.IsNullOrWhiteSpace(g.Name)))
            Add(hw, images, "gpu", g.Name!, g.Vendor,
                g.VramBytes is { } v ? Localized.FormatBytes(v, "en") + " VRAM" : null, g.DriverMarketingVersion ?? g.DriverVersion);
        // A laptop without a model falls through to the motherboard card.
        if (hw.System.IsLaptop && !string.IsNullOrWhiteSpace(hw.System.Model))
            Add(hw, images, "laptop", hw.System.Model!, hw.System.Manufacturer, hw.System.Family);
        else if (!string.IsNullOrWhiteSpace(hw.Motherboard.Product))
            Add(hw, images, "motherboard", hw.Motherboard.Product!, hw.Motherboard.Manufacturer, hw.Bios.Version);
    }

    private static void Add(HardwareInfo hw, IReadOnlyList<HardwareImage> images, string kind, string name, string? brand, params string?[] specs)
    {
        // Image names are "slug-8hex.webp" with the hash suffix stripped; both sides are wrapped
        // in dashes, so "rtx" matches "nvidia-geforce-rtx-4070" but "rt" does not.
        string slug = Slug(name);
        // The longest catalog slug found in the component's name wins ("rtx-4070" over "rtx").
        var image = images.Select(i => (i.File, Slug: Regex.Replace(i.File, @"-[0-9a-f]{8}\.webp$", "")))
            .Where(i => i.Slug.Length > 0 && ("-" + slug + "-").Contains("-" + i.Slug + "-"))
            .OrderByDescending(i => i.Slug.Length).Select(i => i.File).FirstOrDefault();
        // Match is "family" whenever an image was found, otherwise "none"; blank specs are
        // dropped.
        hw.Cards.Add(new ComponentCard
        {
            Kind = kind, Name = name.Trim(), Brand = brand?.Trim(),
            Specs = specs.Where(s => !string.IsNullOrWhiteSpace(s)).Select(s => s!).ToList(),
            Match = image is null ? "none" : "family", Image = image,
        });
    }

    /// <summary>
    /// Lower-cases the name and collapses each run of other characters into one dash: "GeForce RTX
    /// 4070 Ti" becomes "geforce-rtx-4070-ti".
    /// </summary>
    private static string Slug(string s) => Regex.Replace(s.ToLowerInvariant(), "[^a-z0-9]+", "-").Trim('-');
}
