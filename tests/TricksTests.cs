using System.Text;
using OddLauncher;
using Xunit;

namespace Tests;

/// <summary>The breed editor's tricks and textures, on copies of the stand-in breeds.</summary>
[Collection("launcher")]
public class TricksTests
{
    static string Odd(string file) => Path.Combine(BreedStore.Eggz, file, file + ".odd");

    static string Text(string odd, string type, string name)
    {
        var d = File.ReadAllBytes(odd);
        var (off, len) = NeFile.Resources(d)[(type, name)];
        return Encoding.Latin1.GetString(d, off, len).TrimEnd('\0');
    }

    static List<Scp.Action> Actions(string odd, string code)
    {
        var d = File.ReadAllBytes(odd);
        var (off, len) = NeFile.Resources(d)[("SCP", code)];
        return Scp.Read(d.AsSpan(off, len).ToArray()).Actions;
    }

    [Fact]
    public void TakesAnotherBreedsTricks()
    {
        StoreTests.NewRoot();
        string honker = Odd("HONKER"), zott = Odd("ZOTT");
        // as EditorWindow does it: plan, the plan's LNZ written on save, then the trick resources
        var plan = Tricks.Make(honker, Text(honker, "LNZ", "HK"), zott, "Zott");
        BreedFiles.Write(honker, "HK", plan.Lnz, null);
        Tricks.Write(plan, honker, "HK");

        var mine = Actions(honker, "HK"); var theirs = Actions(zott, "ZT");
        foreach (int k in Enumerable.Range(962, 21).Concat(Enumerable.Range(984, 20)))
            Assert.True(Scp.Same(mine[k], theirs[k]), "trick action " + k);
        // the actions they start came along; others stay the target's
        foreach (int k in Enumerable.Range(200, 5)) Assert.True(Scp.Same(mine[k], theirs[k]), "reached action " + k);
        Assert.False(Scp.Same(mine[100], theirs[100]));

        Assert.EndsWith(@"\art\sounds\zap.wav", Text(honker, "TXT", "HK_SND").Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Last());
        Assert.True(NeWriter.Has(honker, "WAV", "ZAP"));

        // reaction rows: Zott's trick rows, and Zott's row where Honker had a trick
        var sdb = Text(honker, "SDB", "HK");
        Assert.Contains(" 285 ", sdb);
        Assert.Contains(" 290", sdb);
        Assert.DoesNotContain(" 250 ", sdb);

        // the prop balls: Zott's group, not Honker's
        var lnz = Lnz.Parse(Text(honker, "LNZ", "HK").Replace("\r\n", "\n"));
        var groups = lnz.Rows("Add Ball").Select(r => (int)r[12]).ToList();
        Assert.Equal(new[] { 0, 16, 16 }, groups);
        Assert.Contains(lnz.Rows("Linez"), r => r[0] == 24 && r[1] == 68);
        Assert.Contains(plan.Report, r => r.StartsWith("2 prop balls"));

        // A donor prop on the donor's own body ball 67 has nothing to hang on, nor has the prop on
        // it; the prop after them is numbered straight after Honker's body ball.
        var z = Text(zott, "LNZ", "ZT").Replace("\r\n", "\n");
        BreedFiles.Write(zott, "ZT", z.Replace("\n24, 0, -30,", "\n67, 0, -30,")
            .Replace("[Linez]\n", "24, 0, 20, 0, 9, 244, 0, 0, 0, 1, 9, 8, 16, -1\n[Linez]\n24, 70, 1, -1, -1, -1, 100, 100\n"), null);
        lnz = Lnz.Parse(Tricks.Make(honker, Text(honker, "LNZ", "HK"), zott, "Zott").Lnz);
        Assert.Equal(new[] { (44, 0), (24, 16) }, lnz.Rows("Add Ball").Select(r => ((int)r[0], (int)r[12])));
        Assert.Contains(lnz.Rows("Linez"), r => r[0] == 24 && r[1] == 68);

        // a donor without added balls gives no props, and the target keeps its body ball
        BreedFiles.Write(zott, "ZT", z[..z.IndexOf("[Add Ball]")] + z[z.IndexOf("[Linez]")..], null);
        plan = Tricks.Make(honker, Text(honker, "LNZ", "HK"), zott, "Zott");
        Assert.Contains(plan.Report, r => r.StartsWith("0 prop balls"));
        Assert.Single(Lnz.Parse(plan.Lnz).Rows("Add Ball"));
        // and a target without added balls gets the donor's props all the same
        plan = Tricks.Make(zott, Text(zott, "LNZ", "ZT"), honker, "Honker");
        Assert.Equal(2, Lnz.Parse(plan.Lnz).Rows("Add Ball").Count);
    }

    [Fact]
    public void UpdatesTheHatchedPetsReactions()
    {
        StoreTests.NewRoot();
        string zott = Odd("ZOTT"), folder = Path.GetDirectoryName(zott)!;
        var plan = Tricks.Make(zott, Text(zott, "LNZ", "ZT"), Odd("HONKER"), "Honker");
        Assert.True(Tricks.UpdatePet(folder, "ZT", plan));
        var rmb = File.ReadAllText(Path.Combine(folder, "ZT.RMB"), Encoding.Latin1).Split("\r\n");
        int first = Array.IndexOf(rmb, "MTB Section 1") + 2;
        Assert.Contains(" 250 ", rmb[first + 5]);
        Assert.True(File.Exists(Path.Combine(folder, "ZT.RMB.before-tricks")));
    }

    [Fact]
    public void PacksUsedTexturesAndUnpacksThemForTheGame()
    {
        StoreTests.NewRoot();
        string honker = Odd("HONKER");
        string cow = Path.Combine(BreedStore.GameDir, "ART", "TEXTURES", "COW2.BMP");
        var bytes = File.ReadAllBytes(cow);
        var paths = Lnz.Parse(Text(honker, "LNZ", "HK").Replace("\r\n", "\n")).TextureList().Select(t => t.Path).ToList();
        Assert.Equal(1, BreedTextures.EmbedUsed(honker, paths));
        Assert.Equal(0, BreedTextures.EmbedUsed(honker, paths));

        File.Delete(cow);
        BreedTextures.UnpackAll();
        // the game finds its textures whatever their case
        string Unpacked(string name) => Directory.GetFiles(Path.GetDirectoryName(cow)!, name, new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive }).Single();
        Assert.Equal(bytes, File.ReadAllBytes(Unpacked("COW2.BMP")));
        // the breed's own packed texture is written out too
        Assert.StartsWith("BM", File.ReadAllText(Unpacked("HKSKIN.BMP")));
    }

    [Fact]
    public void EmbedsAGameTextureAndListsIt()
    {
        StoreTests.NewRoot();
        string honker = Odd("HONKER");
        Assert.Equal("packed", BreedTextures.Embed(honker, "STRIPES"));
        Assert.Equal("already there", BreedTextures.Embed(honker, "STRIPES"));
        Assert.Equal("not among the game's textures", BreedTextures.Embed(honker, "NOSUCH"));
        // comments are neither textures nor ball names
        var text = Text(honker, "LNZ", "HK").Replace("\r\n", "\n").Replace(" belly\n", " belly ; the middle\n");
        text = text.Replace("[Texture List]\n", "[Texture List]\n// the skins\n").Replace("[Ballz Info]\n", "[Ballz Info]\n// the body\n");
        BreedFiles.Write(honker, "HK", text, null);
        Assert.Equal("belly", Lnz.Parse(text).Names("Ballz Info")[2]);
        Assert.Equal(new[] { @"\art\textures\cow2.bmp", @"\art\textures\hkskin.bmp (in the file)", @"\art\textures\stripes.bmp (in the file)" },
            BreedTextures.Listed(honker));
    }

    [Fact]
    public void ScpReadsAndWritesTheSameBytes()
    {
        StoreTests.NewRoot();
        var d = File.ReadAllBytes(Odd("ZOTT"));
        var (off, len) = NeFile.Resources(d)[("SCP", "ZT")];
        var scp = d.AsSpan(off, len).ToArray();
        var (header, actions) = Scp.Read(scp);
        Assert.Equal(1004, actions.Count);
        Assert.Equal(scp, Scp.Write(header, actions));
    }

    [Fact]
    public void OperandsHaveTheirVerbsKinds()
    {
        var script = new ushort[] { 0x4001, 5, 7, 0x4002, 3, 0x4004, 0x4007, 9 };
        Assert.Equal(new[] { ('a', 1), ('n', 2), ('d', 4), ('n', 7) }, Scp.Operands(script).ToArray());
    }
}
