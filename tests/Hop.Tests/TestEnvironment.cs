using System.Runtime.CompilerServices;

namespace Hop.Tests;

internal static class TestEnvironment
{
    /// <summary>
    /// On Linux, ApplicationData and LocalApplicationData follow XDG_CONFIG_HOME and XDG_DATA_HOME:
    /// they point into a new temporary folder, so the tests never touch the user's own files.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporaryFolders()
    {
        var root = Directory.CreateTempSubdirectory("hop-tests-").FullName;
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(root, true);
        foreach (var name in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME" })
        {
            var dir = Directory.CreateDirectory(Path.Combine(root, name)).FullName;
            Environment.SetEnvironmentVariable(name, dir);
        }
    }
}
