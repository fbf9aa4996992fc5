using System.Runtime.CompilerServices;

namespace RallaTia.Tests;

internal static class TestData
{
    /// <summary>Every test run keeps its reports, rules and journals in a fresh temporary data folder.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryDataFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "rallatia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }
}
