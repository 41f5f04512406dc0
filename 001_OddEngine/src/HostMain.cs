/*
 * A command-line host that turns a user's ODDBALLZ.WAD into a compiled game assembly and then runs
 * it. Recompile reads the WAD and the seed list and runs the Recompiler. Generate then returns C#
 * sources and a binary image, given the runtime methods found by scanning the embedded runtime
 * sources. Build compiles those sources together with the runtime, writes the assembly, the image
 * and a stamp file beside the host, and UpToDate compares that stamp with the current engine and
 * WAD hashes. Play loads the built assembly and hands control to its Recomp.Host.Main, while Gen
 * writes the sources and image to a folder without compiling them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.Emit;

namespace OddEngine;

public static class HostMain
{
    /// <summary>
    /// A mismatch with this hash only prints a note; Build carries on.
    /// </summary>
    public const string KnownWadSha1 = "3d5a764dc5c0f01e437c9fa61ed35e90aa5a9c8a";
    public const string CodeFile = "OddballzCode.dll";
    public const string ImageFile = "image.bin";
    public const string StampFile = "build.txt";

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int MessageBoxW(IntPtr h, string text, string caption, uint type);

    /// <summary>
    /// All output files live beside the host executable, not in the game folder.
    /// </summary>
    static string Dir => AppContext.BaseDirectory;

    /// <summary>
    /// Dispatches on the first argument: build and check need a game folder, and gen needs a WAD
    /// path and an output folder. Anything else, including too few arguments, starts the game with
    /// every argument passed through.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == "build") return Build(args[1]);
        // Exit code 0 means the built code matches this engine and WAD; 1 means a rebuild is
        // needed.
        if (args.Length >= 2 && args[0] == "check") return UpToDate(args[1]) ? 0 : 1;
        if (args.Length >= 3 && args[0] == "gen") return Gen(args[1], args[2]);
        return Play(args);
    }

    /// <summary>
    /// Flushes after each line so a reader of redirected output sees it at once.
    /// </summary>
    static void Say(string s) { Console.WriteLine(s); Console.Out.Flush(); }

    static string Resource(string name)
    {
        // Throws if the named resource is absent, because the null-forgiven stream is used
        // directly.
        using var s = typeof(HostMain).Assembly.GetManifestResourceStream(name)!;
        return new StreamReader(s).ReadToEnd();
    }

    /// <summary>
    /// The ordinal sort keeps the runtime file order, and so the engine stamp, the same on every
    /// machine.
    /// </summary>
    static List<(string Name, string Code)> RuntimeSources()
        => typeof(HostMain).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith("runtime/")).OrderBy(n => n, StringComparer.Ordinal)
            .Select(n => (n, code: Resource(n))).ToList();

    /// <summary>
    /// Collects the names of public static void parameterless methods whose name is an upper-case
    /// or digit prefix, an underscore and a tail; Generate receives this set.
    /// </summary>
    static HashSet<string> Implemented(IEnumerable<(string Name, string Code)> runtime)
        => runtime.SelectMany(r => Regex.Matches(r.Code, @"public static void ([A-Z0-9]+_\w+)\(\)")
            .Select(m => m.Groups[1].Value)).ToHashSet();

    public static string Sha1(byte[] d) => Convert.ToHexString(SHA1.HashData(d)).ToLowerInvariant();

    static string EngineStamp()
    {
        // NUL separators keep different splits of the same text from hashing alike.
        // ModuleVersionId changes with every build of this host, so rebuilding the host alone
        // makes the stamp differ.
        var s = string.Join("\0", RuntimeSources().Select(r => r.Code)) + Resource("seeds_game.txt")
              + typeof(HostMain).Assembly.ManifestModule.ModuleVersionId;
        // Only the first 16 hex digits (64 bits) of the hash are kept.
        return Sha1(Encoding.UTF8.GetBytes(s))[..16];
    }

    static Recompiler Recompile(string wad, out byte[] data)
    {
        data = File.ReadAllBytes(wad);
        var (defCs, tbl) = Recompiler.ReadSeeds(Resource("seeds_game.txt").Split('\n'));
        var r = new Recompiler(wad, data, defCs, tbl);
        r.Run();
        return r;
    }

    static int Gen(string wad, string outDir)
    {
        var r = Recompile(wad, out _);
        var (src, image, n, missing) = r.Generate(Implemented(RuntimeSources()));
        Directory.CreateDirectory(outDir);
        foreach (var (name, code) in src)
            File.WriteAllText(Path.Combine(outDir, name), code.Replace("\n", "\r\n"), Encoding.Latin1);
        File.WriteAllBytes(Path.Combine(outDir, ImageFile), image);
        Say($"functions: {r.funcs.Values.Count(f => f != null)}" +
            $"   instructions emitted: {n}   missing imports: {missing.Count}");
        return 0;
    }

    static int Build(string gameDir)
    {
        try
        {
            var t = Stopwatch.StartNew();
            var wad = Path.Combine(gameDir, "ODDBALLZ.WAD");
            if (!File.Exists(wad)) { Say("ERROR: ODDBALLZ.WAD is not in " + gameDir); return 2; }

            Say("Reading your copy of Oddballz...");
            var r = Recompile(wad, out var data);
            var sha = Sha1(data);
            if (sha != KnownWadSha1) Say("Note: this ODDBALLZ.WAD is a different version " +
                "from the one this recompilation was made for; it may not work.");

            var runtime = RuntimeSources();
            var (src, image, n, _) = r.Generate(Implemented(runtime));
            Say($"Translated {r.funcs.Values.Count(f => f != null):N0} functions ({n:N0} instructions) to C#.");
            // Lists how often each unimplemented item was hit, written as count x name.
            if (r.unimpl.Count > 0)
                Say("  (" + string.Join(", ", r.unimpl.Select(kv => $"{kv.Value}x {kv.Key}")) + ")");

            Say("Compiling (this takes a minute or two)...");
            var opts = new CSharpParseOptions(LanguageVersion.Preview);
            // The runtime/ and game/ prefixes become the file paths that diagnostics report;
            // runtime names drop any folder part.
            var sources = runtime.Select(x => ("runtime/" + Path.GetFileName(x.Name), x.Code))
                .Concat(src.Select(f => ("game/" + f.Name, f.Text))).ToList();
            var trees = new SyntaxTree[sources.Count];
            // Parsing runs in parallel but writes by index, so trees stay in the same order as
            // sources.
            Parallel.For(0, sources.Count, i =>
                trees[i] = CSharpSyntaxTree.ParseText(sources[i].Item2, opts, sources[i].Item1, Encoding.UTF8));
            // References every assembly the running host lists as trusted, except Roslyn's own
            // assemblies and OddballzGame.dll.
            var refs = ((string)AppContext.GetData("TRUSTED_PLATFORM_ASSEMBLIES")!)
                .Split(Path.PathSeparator).Where(p => p.Length > 0
                    && !Path.GetFileName(p).StartsWith("Microsoft.CodeAnalysis", StringComparison.OrdinalIgnoreCase)
                    && !Path.GetFileName(p).Equals("OddballzGame.dll", StringComparison.OrdinalIgnoreCase))
                .Select(p => MetadataReference.CreateFromFile(p)).ToList();
            // Builds an x64 release library with unsafe code allowed and the five listed
            // diagnostics suppressed.
            var opt = new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary,
                optimizationLevel: OptimizationLevel.Release, allowUnsafe: true, platform: Platform.X64,
                specificDiagnosticOptions: new[] { "CS0162", "CS0164", "CS1717", "CS0219", "CS8981" }
                    .ToDictionary(x => x, _ => ReportDiagnostic.Suppress));
            var comp = CSharpCompilation.Create("OddballzCode", trees, refs, opt);
            // Emitting to a .new file first leaves any existing OddballzCode.dll intact if
            // compilation fails.
            var tmp = Path.Combine(Dir, CodeFile + ".new");
            EmitResult er;
            using (var f = File.Create(tmp)) er = comp.Emit(f);
            if (!er.Success)
            {
                File.Delete(tmp);
                // Only the first 20 errors are printed; warnings are never shown.
                foreach (var d in er.Diagnostics.Where(d => d.Severity == DiagnosticSeverity.Error).Take(20))
                    Say("ERROR: " + d);
                return 1;
            }
            // The image and code are replaced only after a successful emit, and the stamp is
            // written after both.
            File.WriteAllBytes(Path.Combine(Dir, ImageFile), image);
            File.Move(tmp, Path.Combine(Dir, CodeFile), true);
            var sp = Path.Combine(Dir, StampFile);
            File.WriteAllText(sp, $"wad={sha}\nengine={EngineStamp()}\n");
            Say($"Done in {t.Elapsed.TotalSeconds:0} seconds.");
            return 0;
        }
        catch (Exception ex) { Say("ERROR: " + ex); return 1; }
    }

    public static bool UpToDate(string gameDir)
    {
        try
        {
            // Each stamp line splits at its first '='; lines without one are skipped. A duplicate
            // key throws, and the catch turns that into false, just like a missing stamp or WAD.
            var st = File.ReadAllLines(Path.Combine(Dir, StampFile))
                         .Select(l => l.Split('=', 2)).Where(a => a.Length == 2)
                         .ToDictionary(a => a[0], a => a[1]);
            // The code file must exist and both hashes must match; the WAD is read and hashed
            // again on every check.
            return File.Exists(Path.Combine(Dir, CodeFile))
                && st.GetValueOrDefault("engine") == EngineStamp()
                && st.GetValueOrDefault("wad") == Sha1(File.ReadAllBytes(Path.Combine(gameDir, "ODDBALLZ.WAD")));
        }
        catch { return false; }
    }

    static int Play(string[] args)
    {
        var codePath = Path.Combine(Dir, CodeFile);
        if (!File.Exists(codePath))
        {
            // With no build present, shows a message box and exits with 3.
            MessageBoxW(IntPtr.Zero,
                "The game has not been set up yet. Start Oddballz.exe and choose your copy of Oddballz.",
                "Oddballz", 0x30);
            return 3;
        }
        // Loading into the default context lets the game code share assemblies with the host.
        var asm = AssemblyLoadContext.Default.LoadFromAssemblyPath(codePath);
        // Main may be public or non-public; a missing type or method throws NullReferenceException
        // here.
        var main = asm.GetType("Recomp.Host")!
                      .GetMethod("Main", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)!;
        try { return (int)main.Invoke(null, new object[] { args })!; }
        catch (TargetInvocationException tie) when (tie.InnerException is not null)
        {
            // Rethrows the game's own exception with its original stack trace instead of the
            // reflection wrapper. Throw never returns, so the return below is never reached.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(tie.InnerException).Throw();
            return 1;
        }
    }
}
