/*
 * Runs the built engine as a separate process and checks its exit codes, printed text and written
 * files, each test on fresh copies of the game and engine folders. Expected works out in-process
 * what play must return, and SetFlag changes one byte of the WAD so that check sees a changed file
 * and play reaches the KERNEL_1 import.
 */
using OddEngine;
using Xunit;

namespace Tests;

public class EngineTests
{
    /// <summary>The stand-in program's exit code, worked out from its data segment as its comment says.</summary>
    static int Expected(string wad)
    {
        var data = new NeExecutable(File.ReadAllBytes(wad)).Segs[3]!.Data!;
        int count = BitConverter.ToInt16(data, GameFiles.Wad.Count), sum = 0;
        // Widening each short to int before Math.Abs keeps -32768 from overflowing, which Math.Abs
        // on a short throws on.
        for (int i = 0; i < count; i++) sum += Math.Abs((int)BitConverter.ToInt16(data, GameFiles.Wad.Nums + 2 * i));
        // MidpointRounding.ToEven rounds halves to the even neighbour, so a product of 2.5 gives 2
        // and 3.5 gives 4.
        int scaled = (int)Math.Round(sum * (double)BitConverter.ToSingle(data, GameFiles.Wad.Factor), MidpointRounding.ToEven);
        // The low two bits choose the adjustment: scaled 6 has 6 & 3 = 2, so value is 6 - 5 = 1,
        // while scaled 7 has 3, so value is 7 ^ 0x55 = 82.
        int value = (scaled & 3) switch { 0 => scaled + 10, 1 => scaled + 20, 2 => scaled - 5, _ => scaled ^ 0x55 };
        // Masking keeps one byte, so scaled 2 gives 2 - 5 = -3, which becomes 253.
        return value & 0xFF;
    }

    static void SetFlag(string wad)
    {
        var d = File.ReadAllBytes(wad);
        // Sets the byte at Wad.Flag inside segment 3's file image to 1 and writes the file back,
        // so the WAD on disk no longer matches the last build.
        d[new NeExecutable(d).Segs[3]!.FileOff + GameFiles.Wad.Flag] = 1;
        File.WriteAllBytes(wad, d);
    }

    [Fact]
    public void GenWritesTheTranslation()
    {
        var game = Stand.Game(); var outDir = Path.Combine(game, "out");
        var (code, output) = Stand.Run(Stand.Engine(), "gen", Path.Combine(game, "ODDBALLZ.WAD"), outDir);
        Assert.True(code == 0, output);
        Assert.Contains("functions: 4   instructions emitted: 67   missing imports: 1", output);
        foreach (var f in new[] { "Seg01.cs", "Seg02.cs", "SegTables.cs", "image.bin" }) Assert.True(File.Exists(Path.Combine(outDir, f)), f);
        // The unresolved import is written into the segment tables as an Imp.Missing call that
        // names it.
        Assert.Contains("Imp.Missing(\"KERNEL_1\")", File.ReadAllText(Path.Combine(outDir, "SegTables.cs")));
    }

    [Fact]
    public void BuildWritesLibraryImageAndStamp()
    {
        var engine = Stand.Engine();
        var (code, output) = Stand.Run(engine, "build", Stand.Game());
        Assert.True(code == 0, output);
        foreach (var f in new[] { HostMain.CodeFile, HostMain.ImageFile, HostMain.StampFile }) Assert.True(File.Exists(Path.Combine(engine, f)), f);
    }

    [Fact]
    public void CheckIsCurrentUntilTheWadChanges()
    {
        var engine = Stand.Engine(); var game = Stand.Game();
        // Check gives 1 until build has run against this game and 0 after it, and a single changed
        // WAD byte turns it back to 1.
        Assert.Equal(1, Stand.Run(engine, "check", game).Code);
        Assert.Equal(0, Stand.Run(engine, "build", game).Code);
        Assert.Equal(0, Stand.Run(engine, "check", game).Code);
        SetFlag(Path.Combine(game, "ODDBALLZ.WAD"));
        Assert.Equal(1, Stand.Run(engine, "check", game).Code);
    }

    [Fact]
    public void PlayExitsWithTheComputedValue()
    {
        var engine = Stand.Engine(); var game = Stand.Game();
        Assert.Equal(0, Stand.Run(engine, "build", game).Code);
        // With no arguments the built game runs, and its exit code must equal Expected for the
        // unmodified WAD.
        var (code, output) = Stand.Run(engine);
        Assert.True(Expected(Path.Combine(game, "ODDBALLZ.WAD")) == code, output);
    }

    [Fact]
    public void AnImportStopsPlayWithItsNameAndTheCrashLog()
    {
        var engine = Stand.Engine(); var game = Stand.Game();
        // The flag is set before build, so the built image takes the path that calls KERNEL_1.
        SetFlag(Path.Combine(game, "ODDBALLZ.WAD"));
        Assert.Equal(0, Stand.Run(engine, "build", game).Code);
        var log = Path.Combine(game, "crash.log");
        // RunLogged passes the log path in RECOMP_CRASHLOG, and the import's name must appear both
        // in the output and in that file.
        var (code, output) = Stand.RunLogged(engine, log);
        Assert.NotEqual(0, code);
        Assert.Contains("import KERNEL_1 is not implemented", output);
        Assert.Contains("import KERNEL_1 is not implemented", File.ReadAllText(log));
    }

    [Fact]
    public void RecompilerFindsFunctionsAndTheJumpTable()
    {
        var wad = Path.Combine(Stand.Game(), "ODDBALLZ.WAD");
        // ReadSeeds skips # lines, reads a segment and hex offset as a seed, and reads an L line
        // as a label, so 5B becomes 0x5B.
        var (seeds, labels) = Recompiler.ReadSeeds(new[] { "# a comment", "1 5B", "L 1 38" });
        Assert.Equal(new[] { (1, 0x5B) }, seeds);
        Assert.Equal(new[] { (1, 0x38) }, labels);
        var r = new Recompiler(wad, File.ReadAllBytes(wad), [], []);
        r.Run();
        var found = r.funcs.Where(f => f.Value != null).Select(f => f.Key).OrderBy(k => k).ToList();
        // entry, the two near helpers, and the far function in segment 2
        Assert.Equal(new[] { (1, 0x08), (1, 0x5B), (1, 0x75), (2, 0x00) }, found);
        var table = r.funcs[(1, 0x08)]!.Tables.Single();
        Assert.Equal(new[] { 0x38, 0x3D, 0x42, 0x47 }, table.Value);

        // Not exported, and reading a port where its fwait was, the far function is still called
        var d = File.ReadAllBytes(wad); var ne = new NeExecutable(d); int e = BitConverter.ToInt32(d, 0x3C);
        // The word at NE header offset 4 locates the entry table, and zeroing its first byte
        // leaves that table empty, so nothing is exported.
        d[e + BitConverter.ToUInt16(d, e + 4)] = 0;
        d[ne.Segs[2]!.FileOff + 15] = 0xEC;
        r = new Recompiler(wad, d, [], []);
        r.Run();
        Assert.NotNull(r.funcs.GetValueOrDefault((2, 0x00)));
    }
}
