using System.Diagnostics;
using System.IO;

namespace OddLauncher;

/// <summary>The launcher's saved choices, one Key=Value line each in settings.txt beside it.</summary>
public static class Settings
{
    static string SettingsFile => Path.Combine(BreedStore.Root, "settings.txt");

    static List<string[]> Lines() => File.Exists(SettingsFile)
        ? File.ReadAllLines(SettingsFile).Select(l => l.Split('=', 2)).Where(a => a.Length == 2).ToList()
        : new List<string[]>();

    /// <summary>The saved value, or null when it was never set.</summary>
    public static string? Get(string name) => Lines().LastOrDefault(a => a[0] == name)?[1];

    public static void Set(string name, string value)
    {
        var lines = Lines().Where(a => a[0] != name).Select(a => a[0] + "=" + a[1]).ToList();
        if (value != null) lines.Add(name + "=" + value);
        File.WriteAllLines(SettingsFile, lines);
    }

    /// <summary>The game keeps a crash log unless the option is off.</summary>
    public static bool CrashLog => Get("CrashLog") != "0";

    /// <summary>Puts the saved options into the game's start, after the launcher's own variables.</summary>
    public static void Apply(ProcessStartInfo start)
    {
        if (!CrashLog) start.Environment.Remove("RECOMP_CRASHLOG");
    }
}
