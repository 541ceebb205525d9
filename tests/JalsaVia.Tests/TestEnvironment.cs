using System.Runtime.CompilerServices;

namespace JalsaVia.Tests;

internal static class TestEnvironment
{
    // The stores write under LocalApplicationData; point it at a fresh folder for this run.
    [ModuleInitializer]
    internal static void Init()
    {
        var root = Path.Combine(Path.GetTempPath(), "jalsavia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        // On Unix, .NET derives LocalApplicationData from XDG_DATA_HOME; Windows ignores this
        // variable.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", root);
    }
}
