using System.Runtime.CompilerServices;

namespace AlnoRex.Tests;

/// <summary>
/// Points the user profile folders at one temporary folder before any test code runs, so the
/// add-in's settings, logs and licence files never touch a real profile.
/// </summary>
internal static class TestProfile
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "alnorex-tests-" + Environment.ProcessId);

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        // GetFolderPath(ApplicationData) gives "" for a folder that doesn't exist.
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
    }

    public static string NewFolder(string name)
    {
        var path = Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
