// Stand-in for LibreHardwareMonitorLib (namespace LibreHardwareMonitor.Hardware), which NuGet does
// not serve here. It holds only what RallaTia's SensorHub calls, and reads no device: a Computer
// finds no hardware, so SensorHub's advanced mode falls back to its native sources.
namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage }

public enum SensorType { Voltage, Clock, Temperature, Load, Fan, Power }

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    IHardware[] SubHardware { get; }
    ISensor[] Sensors { get; }
    void Update();
}

public sealed class Computer
{
    private readonly List<IHardware> _hardware = new();

    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }

    /// <summary>The hardware found by Open: none, since no device is read.</summary>
    public IList<IHardware> Hardware => _hardware;

    public void Open() => _hardware.Clear();

    public void Close() => _hardware.Clear();
}
