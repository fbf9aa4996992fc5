/*
 * Builds the full list of thirteen scan modules in a fixed order, creating a new instance of each
 * collector on every call to All.
 */
using RallaTia.Core.Modules;

namespace RallaTia.Collectors;

public static class Collectors
{
    public static IReadOnlyList<IScanModule> All() =>
    [
        new HardwareCollector(),
        new OsCollector(),
        new StorageCollector(),
        new NetworkCollector(),
        new SoftwareCollector(),
        new DriversCollector(),
        new SecurityCollector(),
        new StabilityCollector(),
        new ThermalCollector(),
        new UpdatesCollector(),
        new PeripheralsCollector(),
        new FilesCollector(),
        new GamingCollector()
    ];
}
