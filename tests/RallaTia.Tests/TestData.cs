using System.Runtime.CompilerServices;

namespace RallaTia.Tests;

internal static class TestData
{
    /// <summary>Every test run keeps its reports, rules, journals and roaming data in a fresh temporary folder.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rallatia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateDirectory(Path.Combine(dir, "config")).FullName);
    }
}
