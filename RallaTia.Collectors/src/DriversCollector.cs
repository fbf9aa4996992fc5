using System;
using System.Linq;
using System.Threading;
using RallaTia.Core.Modules;
using RallaTia.Core.Model;
using RallaTia.Core.Platform;

namespace RallaTia.Collectors;

public sealed class DriversCollector : CollectorBase
{
    public override string Id => ModuleIds.Drivers;
    public override TimeSpan Estimate => TimeSpan.FromSeconds(10);

    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        var drv = new DriversInfo();
        ctx.Report.Drivers = drv;

        ctx.Status(Id, "Périphériques en erreur", 0.10);
        ctx.Safe(Id, () =>
        {
            foreach (var r in Wmi.Query(@"root\cimv2",
                "SELECT Name, PNPDeviceID, PNPClass, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0", 30))
            {
                // If the code is missing it is read as 0, and that maps to "erreur 0".
                int code = r.Int("ConfigManagerErrorCode") ?? 0;
                if (code == 22 || code == 45) continue; // désactivé / déconnecté
                drv.ProblemDevices.Add(new ProblemDevice
                {
                    Name = r.Str("Name") ?? r.Str("PNPDeviceID") ?? "?",
                    PnpId = r.Str("PNPDeviceID"), Class = r.Str("PNPClass"),
                    ErrorCode = code, ErrorText = ErrorText(code),
                });
            }
        });

        ctx.Status(Id, "Pilotes installés", 0.40);
        ctx.Safe(Id, () =>
        {
            var drivers = Wmi.Query(@"root\cimv2",
                "SELECT DeviceName, DriverProviderName, DriverVersion, DriverDate, IsSigned, InfName, DeviceClass FROM Win32_PnPSignedDriver", 90);
            // Counted over every driver, not only the third-party ones kept below. Only an
            // explicit IsSigned of false counts, and entries without a DeviceName are left out.
            drv.UnsignedCount = drivers.Count(d => d.Bool("IsSigned") == false && d.Str("DeviceName") != null);
            foreach (var d in drivers)
            {
                string? inf = d.Str("InfName");
                if (inf is null || !inf.StartsWith("oem", StringComparison.OrdinalIgnoreCase)) continue; // uniquement les pilotes tiers
                var date = d.Date("DriverDate");
                drv.ThirdPartyDrivers.Add(new DriverEntry
                {
                    Device = d.Str("DeviceName") ?? "?", Provider = d.Str("DriverProviderName"),
                    Version = d.Str("DriverVersion"), Date = date,
                    AgeDays = date is null ? null : (int?)(DateTime.Now - date.Value).TotalDays,
                    Signed = d.Bool("IsSigned"), InfName = inf, Class = d.Str("DeviceClass"),
                });
            }
            // Duplicates are matched on device and version together, and the first entry is kept.
            // The same device with two versions stays listed twice.
            drv.ThirdPartyDrivers = drv.ThirdPartyDrivers
                .GroupBy(x => (x.Device, x.Version)).Select(g => g.First())
                .OrderBy(x => x.Class).ThenBy(x => x.Device).ToList();
            // Over 5 years means over 1825 days. Drivers with no readable date have a null AgeDays
            // and are never counted.
            drv.OldDriverCount = drv.ThirdPartyDrivers.Count(x => x.AgeDays > 365 * 5);
        });
    }

    /// <summary>
    /// Codes that are not in the table come out as "erreur N", so a new code still gets some text.
    /// </summary>
    public static string ErrorText(int code) => code switch
    {
        1 => "mal configuré", 3 => "pilote endommagé ou mémoire insuffisante", 10 => "le périphérique ne peut pas démarrer",
        12 => "pas assez de ressources libres", 14 => "redémarrage nécessaire", 18 => "pilote à réinstaller",
        19 => "configuration du registre endommagée", 21 => "en cours de suppression", 24 => "absent ou mal installé",
        28 => "pilote non installé", 29 => "désactivé par le firmware", 31 => "le pilote ne se charge pas",
        32 => "service du pilote désactivé", 37 => "échec d'initialisation du pilote",
        39 => "pilote manquant ou corrompu", 40 => "informations du service manquantes",
        41 => "pilote chargé mais périphérique introuvable", 43 => "arrêté après avoir signalé un problème",
        47 => "en attente de retrait sécurisé", 48 => "pilote bloqué (incompatible)",
        49 => "registre système trop volumineux", 52 => "signature du pilote non vérifiable",
        _ => $"erreur {code}",
    };
}
