using System.Runtime.CompilerServices;

namespace IxviNix.Tests;

static class TestSetup
{
    /// <summary>
    /// Storage keeps its files under the ApplicationData folder, which on Linux follows
    /// XDG_CONFIG_HOME: pointing that at a temporary folder before Storage is first used keeps the
    /// tests out of the real user's settings.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder()
    {
        string dir = Path.Combine(Path.GetTempPath(), "ixvinix-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }
}
