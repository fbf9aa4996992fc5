/*
 * Builds the storage section of the scan report. Collect creates a StorageInfo, attaches it to the
 * report, then fills it in stages, each announced through ctx.Status with a rising progress
 * fraction. The disk list from MSFT_PhysicalDisk, or from Win32_DiskDrive when that returns
 * nothing, must exist first, because the later per-disk stages find disks by their number. A map
 * from disk index to PNPDeviceID links root\wmi instance names back to disks for SMART and failure
 * prediction, and gives the device ID used to read PCIe links. Reliability counters, ATA SMART and
 * the NVMe health log all write into each disk's Smart object, some overwriting earlier values and
 * some only filling empty fields, so their order matters.
 */
using RallaTia.Collectors.Native;
using RallaTia.Core.Model;
using RallaTia.Core.Modules;
using RallaTia.Core.Platform;

namespace RallaTia.Collectors;

/// <summary>
/// Stockage : disques physiques (santé, vie restante, SMART, température), partitions, volumes
/// (espace libre, bit « sale », BitLocker), lien PCIe dégradé.
///
/// Le SMART des disques SATA est lu dans root\wmi (MSStorageDriver_ATAPISmartData et ses seuils).
/// Le SMART NVMe vient du journal de santé NVMe (NvmeHealth).
/// </summary>
public sealed class StorageCollector : CollectorBase
{
    public override string Id => ModuleIds.Storage;
    public override TimeSpan Estimate => TimeSpan.FromSeconds(6);

    // Attributs SMART constructeur connus (ATA standard).
    private static readonly Dictionary<int, string> AtaNames = new()
    {
        [1] = "Raw Read Error Rate", [5] = "Reallocated Sectors Count", [9] = "Power-On Hours",
        [10] = "Spin Retry Count", [12] = "Power Cycle Count", [169] = "Remaining Life",
        [170] = "Available Reserved Space", [171] = "Program Fail Count", [172] = "Erase Fail Count",
        [173] = "Wear Leveling Count", [174] = "Unexpected Power Loss", [177] = "Wear Leveling Count",
        [181] = "Program Fail Count", [182] = "Erase Fail Count", [183] = "Runtime Bad Block",
        [184] = "End-to-End Error", [187] = "Reported Uncorrectable Errors", [188] = "Command Timeout",
        [190] = "Airflow Temperature", [192] = "Power-off Retract Count", [194] = "Temperature",
        [195] = "Hardware ECC Recovered", [196] = "Reallocation Event Count",
        [197] = "Current Pending Sector Count", [198] = "Offline Uncorrectable",
        [199] = "UltraDMA CRC Error Count", [202] = "Percent Lifetime Remaining",
        [231] = "SSD Life Left", [232] = "Available Reserved Space", [233] = "Media Wearout Indicator",
        [241] = "Total LBAs Written", [242] = "Total LBAs Read",
    };

    /// <summary>
    /// Runs the stages in a fixed order. The cancellation token is checked only inside the NVMe
    /// loop.
    /// </summary>
    protected override void Collect(ScanContext ctx, CancellationToken ct)
    {
        var st = new StorageInfo();
        // The report holds the StorageInfo before any query runs, so data added by earlier stages
        // stays there even if a later stage stops.
        ctx.Report.Storage = st;
        ctx.Status(Id, "Disques physiques", 0.05);

        // Null when the query finds no partition with the system letter. A null never equals a
        // disk number, so then no disk is flagged as the system disk.
        var sysDisk = ctx.Safe(Id, SystemDiskNumber);

        // Index disque -> PNPDeviceID, pour rapprocher les instances root\wmi des disques.
        var pnpByIndex = new Dictionary<int, string>();
        ctx.Safe(Id, () =>
        {
            // Rows missing Index or PNPDeviceID are skipped. A repeated Index overwrites the
            // earlier entry.
            foreach (var r in Wmi.TryQuery(Wmi.Cimv2, "SELECT Index, PNPDeviceID FROM Win32_DiskDrive"))
                if (r.Int("Index") is int i && r.Str("PNPDeviceID") is { } pnp) pnpByIndex[i] = pnp;
        });

        foreach (var r in Wmi.TryQuery(Wmi.Storage,
                     "SELECT DeviceId, FriendlyName, SerialNumber, FirmwareVersion, BusType, MediaType, " +
                     "Size, HealthStatus, OperationalStatus FROM MSFT_PhysicalDisk"))
        {
            // DeviceId comes back as a string, and rows whose value is not an integer are dropped.
            if (!int.TryParse(r.Str("DeviceId"), out var num)) continue;
            // Leading and trailing spaces, dots and underscores are trimmed from the serial, so "
            // ABC1.." becomes "ABC1". Media codes other than 3, 4 and 5 give a null MediaType,
            // which later "not HDD" checks treat like an SSD. Each OperationalStatus code is named
            // through OpName, so [2, 3] becomes "OK, Degraded".
            st.Disks.Add(new DiskInfo
            {
                Number = num,
                Model = r.Str("FriendlyName"),
                SerialNumber = r.Str("SerialNumber")?.Trim(' ', '.', '_'),
                Firmware = r.Str("FirmwareVersion"),
                BusType = BusName(r.Int("BusType")),
                MediaType = r.Int("MediaType") switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => null },
                SizeBytes = r.Long("Size") ?? 0,
                HealthStatus = r.Int("HealthStatus") switch { 0 => "Healthy", 1 => "Warning", 2 => "Unhealthy", _ => "Unknown" },
                OperationalStatus = string.Join(", ", r.Array<int>("OperationalStatus").Select(OpName)),
                IsSystemDisk = num == sysDisk,
            });
        }

        // Repli sur Win32_DiskDrive (root\cimv2) quand MSFT_PhysicalDisk ne renvoie aucun disque.
        if (st.Disks.Count == 0)
            foreach (var r in Wmi.TryQuery(Wmi.Cimv2,
                         "SELECT Index, Model, SerialNumber, Size, InterfaceType, Status FROM Win32_DiskDrive"))
                st.Disks.Add(new DiskInfo
                {
                    Number = r.Int("Index") ?? 0,
                    Model = r.Str("Model"),
                    SerialNumber = r.Str("SerialNumber"),
                    BusType = r.Str("InterfaceType"),
                    SizeBytes = r.Long("Size") ?? 0,
                    HealthStatus = r.Str("Status"),
                    IsSystemDisk = r.Int("Index") == sysDisk,
                });

        ctx.Status(Id, "Compteurs de fiabilité", 0.25);
        ctx.Safe(Id, () =>
        {
            foreach (var r in Wmi.TryQuery(Wmi.Storage,
                         "SELECT DeviceId, Temperature, TemperatureMax, Wear, PowerOnHours, " +
                         "ReadErrorsUncorrected, WriteErrorsUncorrected, StartStopCycleCount " +
                         "FROM MSFT_StorageReliabilityCounter"))
            {
                // Counter rows whose DeviceId is not numeric or matches no listed disk are
                // ignored.
                if (!int.TryParse(r.Str("DeviceId"), out var num)) continue;
                var d = st.Disks.FirstOrDefault(d => d.Number == num);
                if (d == null) continue;
                var s = d.Smart;
                s.Sources.Add("MSFT_StorageReliabilityCounter");
                // Readings outside 1–119 °C, or 1–149 °C for the maximum, are discarded and leave
                // the field as it was.
                if (r.Int("Temperature") is { } t and > 0 and < 120) s.TemperatureC = t;
                if (r.Int("TemperatureMax") is { } tm and > 0 and < 150) s.TemperatureMaxC = tm;
                // Usure ignorée sur un HDD ; sur un SSD SATA sans valeur, le SMART ATA prend le relais dans AtaSmart().
                if (r.Int("Wear") is { } w and >= 0 and <= 100 && d.MediaType != "HDD") s.WearPercent = w;
                // The ATA and NVMe stages have not run yet, so this keeps the first non-null value
                // when several rows share one disk.
                s.PowerOnHours ??= r.Long("PowerOnHours");
                // Only non-null counts are written, so a missing value never erases one already
                // set.
                if (r.Long("ReadErrorsUncorrected") is { } re) s.ReadErrorsUncorrected = re;
                if (r.Long("WriteErrorsUncorrected") is { } we) s.WriteErrorsUncorrected = we;
            }
        });

        ctx.Status(Id, "SMART des disques SATA", 0.4);
        // Runs after the reliability counters, so its "only when null" cases just fill the gaps
        // the counters left.
        ctx.Safe(Id, () => AtaSmart(st, pnpByIndex));

        ctx.Status(Id, "Santé des SSD NVMe", 0.6);
        // Only disks whose bus type resolved to "NVMe" are queried for the NVMe health log.
        foreach (var d in st.Disks.Where(d => d.BusType == "NVMe"))
        {
            ct.ThrowIfCancellationRequested();
            // A null result means no health log was obtained, and the disk keeps its earlier SMART
            // values.
            var h = NvmeHealth.Read(d.Number);
            if (h == null) continue;
            var s = d.Smart;
            s.Sources.Add("NVMe Health Log");
            s.CriticalWarning = h.CriticalWarning;
            if (h.TemperatureC is > 0 and < 120) s.TemperatureC = h.TemperatureC;
            s.AvailableSparePercent = h.AvailableSpare;
            s.AvailableSpareThreshold = h.AvailableSpareThreshold;
            // Unlike the earlier stages, these assignments overwrite wear, power-on hours and
            // power cycles set by the counters or ATA SMART. Only the temperature is range-checked
            // first.
            s.WearPercent = h.PercentageUsed;
            s.DataWrittenTb = h.DataWrittenTb;
            s.PowerCycles = h.PowerCycles;
            s.PowerOnHours = h.PowerOnHours;
            s.UnsafeShutdowns = h.UnsafeShutdowns;
            s.MediaErrors = h.MediaErrors;
        }

        // Prédiction de panne du disque (root\wmi).
        ctx.Status(Id, "Prédiction de panne", 0.75);
        ctx.Safe(Id, () =>
        {
            foreach (var r in Wmi.TryQuery(Wmi.WmiRoot, "SELECT InstanceName, PredictFailure FROM MSStorageDriver_FailurePredictStatus"))
            {
                // Rows whose instance name matches no disk are ignored.
                var d = MatchDisk(st, pnpByIndex, r.Str("InstanceName"));
                if (d != null) d.Smart.PredictFailure = r.Bool("PredictFailure");
            }
        });

        // Liens PCIe + partitions.
        ctx.Status(Id, "Liens PCIe et partitions", 0.8);
        ctx.Safe(Id, () =>
        {
            foreach (var d in st.Disks.Where(d => d.BusType == "NVMe"))
                if (pnpByIndex.TryGetValue(d.Number, out var pnp) && CfgMgr.PcieLinkOf(pnp) is { } l)
                {
                    // Speeds are generation numbers shown with ".0". For example, current 3/x2
                    // against max 4/x4 gives "PCIe 3.0 x2" and "PCIe 4.0 x4", and the link is
                    // degraded.
                    d.LinkCurrent = $"PCIe {l.CurrentSpeed}.0 x{l.CurrentWidth}";
                    d.LinkMax = $"PCIe {l.MaxSpeed}.0 x{l.MaxWidth}";
                    // A current speed of 0 never counts as degraded on speed alone, but a narrower
                    // width still does.
                    d.LinkDegraded = l.CurrentWidth < l.MaxWidth || (l.CurrentSpeed > 0 && l.CurrentSpeed < l.MaxSpeed);
                }
        });
        ctx.Safe(Id, () => Partitions(st));
        ctx.Status(Id, "Volumes", 0.85);
        ctx.Safe(Id, () => Volumes(st));
    }

    // ------------------------------------------------------------------
    // SMART ATA via root\wmi (données fournisseur et seuils).
    // ------------------------------------------------------------------
    private static void AtaSmart(StorageInfo st, Dictionary<int, string> pnpByIndex)
    {
        // Seuils par attribut, indexés par instance puis par ID d'attribut.
        var thresholds = new Dictionary<string, Dictionary<int, int>>(StringComparer.OrdinalIgnoreCase);
        // The threshold blob uses the same layout as the data blob: 2 header bytes, then 12-byte
        // records. Each record holds the attribute ID in byte 0 and its threshold in byte 1. A
        // record starting 05 0A maps attribute 5 to threshold 10.
        foreach (var r in Wmi.TryQuery(Wmi.WmiRoot,
                     "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_FailurePredictThresholds"))
        {
            var inst = r.Str("InstanceName");
            if (inst == null || r["VendorSpecific"] is not byte[] th) continue;
            var map = new Dictionary<int, int>();
            // The i + 12 bound skips any trailing partial record, and slots with ID 0 are empty.
            for (var i = 2; i + 12 <= th.Length; i += 12)
                if (th[i] != 0) map[th[i]] = th[i + 1];
            // A repeated instance name replaces the earlier map.
            thresholds[inst] = map;
        }

        foreach (var r in Wmi.TryQuery(Wmi.WmiRoot,
                     "SELECT InstanceName, VendorSpecific FROM MSStorageDriver_ATAPISmartData"))
        {
            var inst = r.Str("InstanceName");
            if (inst == null || r["VendorSpecific"] is not byte[] vs) continue;
            // SMART data is kept only when its instance name prefix-matches a known disk's
            // PNPDeviceID.
            var d = MatchDisk(st, pnpByIndex, inst);
            if (d == null) continue;
            var s = d.Smart;
            s.Sources.Add("ATA SMART");
            // Stays null when the instance has no threshold row, which leaves every attribute's
            // Threshold null.
            thresholds.TryGetValue(inst, out var th);
            int? wearUsed = null;   // part de vie consommée, déduite des attributs d'endurance

            // 2 octets de révision, puis 12 octets par attribut (ID, drapeaux, valeur normalisée, pire,
            // 6 octets de valeur brute 48 bits little-endian, réservé).
            for (var i = 2; i + 12 <= vs.Length; i += 12)
            {
                var id = vs[i];
                if (id == 0) continue;
                // Bytes i+1 and i+2 hold the flags and are not read.
                var cur = vs[i + 3]; var worst = vs[i + 4];
                long raw = 0;
                // Walking k from 5 down to 0 puts the highest byte first and shifts it furthest.
                // Bytes 01 02 00 00 00 00 at i+5.. therefore give raw = 0x0201 = 513.
                for (var k = 5; k >= 0; k--) raw = (raw << 8) | vs[i + 5 + k];
                int? thr = th != null && th.TryGetValue(id, out var t) ? t : null;
                // IDs missing from AtaNames are named "Attribut N". Failing needs a positive
                // threshold and a non-zero current value at or below it: threshold 10 with current
                // 8 fails, but current 0 does not.
                s.Attributes.Add(new SmartAttribute
                {
                    Id = id,
                    Name = AtaNames.GetValueOrDefault(id, $"Attribut {id}"),
                    Current = cur, Worst = worst, Threshold = thr, Raw = raw,
                    Failing = thr is > 0 && cur <= thr && cur > 0,
                });
                // Counters keep only the low 32 bits of the 48-bit raw value.
                var raw32 = raw & 0xFFFFFFFF;
                switch (id)
                {
                    case 5: s.ReallocatedSectors = raw32; break;
                    // Ne complète que si les compteurs de fiabilité ne l'ont pas déjà renseigné.
                    case 9 when s.PowerOnHours == null: s.PowerOnHours = raw32; break;
                    case 12 when s.PowerCycles == null: s.PowerCycles = raw32; break;
                    case 190 or 194:
                        // Only the lowest raw byte is read, and only values from 1 to 99 count. A
                        // low byte of 0x28 gives 40 °C. Whichever of 190 and 194 comes first wins,
                        // and only when no earlier stage set a temperature.
                        if (s.TemperatureC == null && (raw & 0xFF) is > 0 and < 100) s.TemperatureC = (int)(raw & 0xFF);
                        break;
                    case 197: s.PendingSectors = raw32; break;
                    // 187 recoupe 198 : le max, pas la somme.
                    case 187 or 198: s.UncorrectableSectors = Math.Max(s.UncorrectableSectors ?? 0, raw32); break;
                    case 199: s.CrcErrors = raw32; break;
                    // Vie restante normalisée (100 = neuf) ; l'attribut 177 n'est retenu que sur un SSD.
                    case 169 or 202 or 231 or 233 when cur is > 0 and <= 100:
                        // A current value of 87 on attribute 231 means 13 % used. Taking the
                        // maximum across attributes keeps the most worn reading.
                        wearUsed = Math.Max(wearUsed ?? 0, 100 - cur);
                        break;
                    case 177 when cur is > 0 and <= 100 && d.MediaType == "SSD":
                        wearUsed = Math.Max(wearUsed ?? 0, 100 - cur);
                        break;
                }
            }
            // HDDs never get a wear value, and a disk with a null MediaType does. For NVMe disks
            // the health log overwrites this value later.
            if (d.MediaType != "HDD") s.WearPercent ??= wearUsed;   // seulement si l'usure est absente
        }
    }

    /// <summary>
    /// Returns the disk whose PNPDeviceID is a case-insensitive prefix of the instance name. The
    /// first matching map entry decides, even when its index has no listed disk. Returns null for a
    /// null name or when nothing matches.
    /// </summary>
    private static DiskInfo? MatchDisk(StorageInfo st, Dictionary<int, string> pnpByIndex, string? instanceName)
    {
        if (instanceName == null) return null;
        foreach (var (index, pnp) in pnpByIndex)
            if (instanceName.StartsWith(pnp, StringComparison.OrdinalIgnoreCase))
                return st.Disks.FirstOrDefault(d => d.Number == index);
        return null;
    }

    /// <summary>
    /// Attaches each MSFT_Partition row to the disk with the same number and labels its type. Rows
    /// for unlisted disks are dropped.
    /// </summary>
    private static void Partitions(StorageInfo st)
    {
        foreach (var r in Wmi.TryQuery(Wmi.Storage,
                     "SELECT DiskNumber, PartitionNumber, DriveLetter, Size, GptType, MbrType, IsSystem, IsHidden " +
                     "FROM MSFT_Partition"))
        {
            var d = st.Disks.FirstOrDefault(d => d.Number == r.Int("DiskNumber"));
            if (d == null) continue;
            // Braces are stripped and case is lowered before the GPT GUID is compared. A missing
            // GUID falls back to the MBR code: 0x2A gives "MBR 0x2A", and a missing code gives
            // null. Any other GUID is "Autre".
            var type = (r.Str("GptType") ?? "").Trim('{', '}').ToLowerInvariant() switch
            {
                "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => "EFI",
                "e3c9e316-0b5c-4db8-817d-f92df00215ae" => "MSR",
                "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => "Récupération",
                "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => "Données",
                "" => r.Int("MbrType") switch { 0x07 => "NTFS", 0x0B or 0x0C => "FAT32", 0x27 => "Récupération", { } t => $"MBR 0x{t:X2}", _ => null },
                _ => "Autre",
            };
            // The letter is set only for a non-zero char, so 'D' becomes "D:".
            d.Partitions.Add(new PartitionInfo
            {
                Number = r.Int("PartitionNumber") ?? 0,
                Type = type,
                Letter = r.TryGetValue("DriveLetter", out var dl) && dl is char c && c != 0 ? c + ":" : null,
                SizeBytes = r.Long("Size") ?? 0,
            });
        }
        // Rows can arrive in any order, so each disk's partitions are sorted by number once all
        // are added.
        foreach (var d in st.Disks)
            d.Partitions = d.Partitions.OrderBy(x => x.Number).ToList();
    }

    /// <summary>
    /// Reads SystemDrive, defaulting to "C:", and strips it to a bare letter such as "C".
    /// Backslashes and quotes are escaped for the WQL string literal. Returns the DiskNumber of the
    /// first matching partition, or null.
    /// </summary>
    private static int? SystemDiskNumber()
    {
        var letter = (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd(':', '\\');
        var escaped = letter.Replace("\\", "\\\\").Replace("'", "\\'");
        return Wmi.TryQuery(Wmi.Storage,
            $"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='{escaped}'").FirstOrDefault()?.Int("DiskNumber");
    }

    /// <summary>
    /// Builds the BitLocker map first so that each volume row can look up its state by drive
    /// letter, case-insensitively.
    /// </summary>
    private static void Volumes(StorageInfo st)
    {
        // État BitLocker par lettre de lecteur.
        var protection = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var r in Wmi.TryQuery("root\\cimv2\\Security\\MicrosoftVolumeEncryption",
                     "SELECT DriveLetter, ProtectionStatus, ConversionStatus FROM Win32_EncryptableVolume"))
        {
            var dl = r.Str("DriveLetter");
            if (dl == null) continue;
            // Arms are tried in order, so protection 1 wins whatever the conversion state. (0, 2)
            // gives "Chiffrement en cours", and nulls fall through to "Inconnu".
            protection[dl] = (r.Int("ProtectionStatus"), r.Int("ConversionStatus")) switch
            {
                (1, _) => "Activé",
                (0, 0) => "Désactivé",
                (0, 1) => "Chiffré, protection suspendue",
                (_, 2) => "Chiffrement en cours",
                (_, 3) => "Déchiffrement en cours",
                _ => "Inconnu",
            };
        }

        foreach (var r in Wmi.TryQuery(Wmi.Cimv2,
                     "SELECT DriveLetter, Label, FileSystem, Capacity, FreeSpace, DriveType, DirtyBitSet FROM Win32_Volume"))
        {
            var size = r.Long("Capacity") ?? 0;
            if (size == 0) continue;   // montage système / partition de démarrage sans lettre
            var letter = r.Str("DriveLetter");
            // 2L << 30 is 2,147,483,648 bytes. Unlettered volumes of that size or larger are still
            // kept.
            if (letter == null && size < 2L << 30) continue;   // sous 2 Go : montage EFI/système anonyme
            var free = r.Long("FreeSpace") ?? 0;
            // Capacity is non-zero at this point, so the division is defined: 25 GiB free out of
            // 100 GiB gives 25.0. IsSystem compares the letter with SystemDrive minus any trailing
            // backslash, so an unlettered volume is never the system one.
            var v = new VolumeInfo
            {
                Letter = letter,
                Label = r.Str("Label"),
                FileSystem = r.Str("FileSystem"),
                SizeBytes = size, FreeBytes = free,
                FreePercent = Math.Round(free * 100.0 / size, 1),
                DriveType = r.Int("DriveType") switch { 2 => "Removable", 3 => "Fixed", 4 => "Network", 5 => "CD", _ => "Other" },
                IsSystem = string.Equals(letter, (Environment.GetEnvironmentVariable("SystemDrive") ?? "C:").TrimEnd('\\'), StringComparison.OrdinalIgnoreCase),
                DirtyBit = r.Bool("DirtyBitSet"),
                BitLocker = letter != null && protection.TryGetValue(letter, out var bl) ? bl : null,
            };
            st.Volumes.Add(v);
        }
        // Volumes without a letter use "~" as their sort key instead of null.
        st.Volumes = st.Volumes.OrderBy(v => v.Letter ?? "~").ToList();
    }

    /// <summary>
    /// Maps MSFT_PhysicalDisk bus codes to names. A null stays null and unlisted codes read as "Bus
    /// 5". The "NVMe" result is the value the NVMe stages filter on.
    /// </summary>
    private static string? BusName(int? t) => t switch
    {
        1 => "SCSI", 2 => "ATAPI", 3 => "ATA", 4 => "1394", 6 => "Fibre Channel", 7 => "USB",
        8 => "RAID", 9 => "iSCSI", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC",
        14 => "Virtual", 15 => "File Backed Virtual", 16 => "Storage Spaces", 17 => "NVMe",
        18 => "SCM", 19 => "UFS", null => null, _ => $"Bus {t}",
    };

    /// <summary>
    /// Codes not listed are returned as their plain number, so 4 becomes "4".
    /// </summary>
    private static string OpName(int s) => s switch
    {
        2 => "OK", 3 => "Degraded", 5 => "Predictive Failure", 6 => "Error",
        7 => "Non-Recoverable Error", 10 => "Stopped", 11 => "In Service", 13 => "Lost Communication",
        53258 => "Transient Error", 53261 => "Removed", _ => s.ToString(),
    };
}
