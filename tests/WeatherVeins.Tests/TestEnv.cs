using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Cross_platform.Tests;

/// <summary>Points the per-user data folder (settings, the local server's data) at a fresh
/// temporary folder before any test runs, so no test reads or writes the developer's own.</summary>
internal static class TestEnv
{
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "wv-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(DataHome);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }
}
