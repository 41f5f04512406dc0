using System.Diagnostics;

namespace Tests;

/// <summary>Fresh copies of the stand-in game folder and of the engine's output folder.</summary>
static class Stand
{
    static readonly Lazy<string> Made = new(() =>
    {
        var dir = Temp();
        GameFiles.Program.Write(dir);
        return dir;
    });

    /// <summary>The run's scratch folders; the next run removes them.</summary>
    static readonly Lazy<string> Scratch = new(() =>
    {
        var d = Path.Combine(Path.GetTempPath(), "oddtests");
        if (Directory.Exists(d)) Directory.Delete(d, true);
        return d;
    });

    public static string Temp()
    {
        var d = Path.Combine(Scratch.Value, Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        return d;
    }

    public static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.GetFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)), true);
        foreach (var d in Directory.GetDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>A new copy of the stand-in game folder.</summary>
    public static string Game() { var d = Temp(); Copy(Made.Value, d); return d; }

    /// <summary>A copy of the engine's build output, as its users run it.</summary>
    public static string Engine()
    {
        var bin = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        var root = bin;
        while (!File.Exists(Path.Combine(root.FullName, "Odd.slnx"))) root = root.Parent!;
        var d = Temp();
        Copy(Path.Combine(root.FullName, "001_OddEngine", "bin", bin.Parent!.Name, bin.Name), d);
        return d;
    }

    /// <summary>Runs the engine with these arguments; returns its exit code and what it printed.</summary>
    public static (int Code, string Out) Run(string engine, params string[] args) => RunLogged(engine, null, args);

    public static (int Code, string Out) RunLogged(string engine, string? crashLog, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(engine, "OddballzGame.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        if (crashLog != null) psi.Environment["RECOMP_CRASHLOG"] = crashLog;
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output + err.Result);
    }
}
