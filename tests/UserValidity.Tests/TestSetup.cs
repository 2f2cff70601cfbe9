using System.Runtime.CompilerServices;

// The client keeps its session, preferences and local state in per-user files, so tests run one at
// a time against a LocalApplicationData folder of their own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UserValidity.Tests;

internal static class TestSetup
{
    [ModuleInitializer]
    internal static void UseOwnDataFolder()
    {
        var folder = Path.Combine(Path.GetTempPath(), "uv-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder);
    }
}
