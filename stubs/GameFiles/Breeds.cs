// Stand-in (stubs/): two stock breeds, each an NE resource file (FILE.ODD) with every resource
// the launcher reads, made from the small descriptions below. ZOTT has a hatched pet.

using System.Text;

namespace GameFiles;

public static class Breeds
{
    /// <summary>What sets one breed apart from the other.</summary>
    sealed record Spec(string File, string Code, string Name, int Colour, string[] Sounds, int TrickSound,
        int Reach, int PropGroup, string PropLabel, string Trick, int[][] Reactions, string? Pet);

    const int Slots = 1004, Events = 12;
    static readonly int[] Tricks = Enumerable.Range(962, 21).Concat(Enumerable.Range(984, 20)).ToArray();

    static readonly Spec[] Stock =
    {
        new("HONKER", "HK", "Honker", 40, new[] { @"\art\sounds\peep.wav", @"\art\sounds\honk.wav" }, 1, 100,
            15, "Blimp bag", "Honks", new[] { new[] { 5, 1, 250 }, new[] { 6, 4, 3 } }, null),
        new("ZOTT", "ZT", "Zott", 136, new[] { @"\art\sounds\peep.wav", @"\art\sounds\honk.wav", @"\art\sounds\zap.wav" }, 2, 200,
            16, "Antenna hat", "Zaps", new[] { new[] { 7, 4, 285 }, new[] { 9, 7, 290 }, new[] { 5, 1, 12 } }, "Sparky"),
    };

    public static void Write(string eggz)
    {
        foreach (var s in Stock)
        {
            string dir = Path.Combine(eggz, s.File);
            Directory.CreateDirectory(dir);
            // A lower-case extension, as the launcher's "*.odd" searches find it on any file system.
            File.WriteAllBytes(Path.Combine(dir, s.File + ".odd"), Odd(s));
            File.WriteAllText(Path.Combine(dir, s.File + ".INI"), "[ODDBALLZ]\r\nBrand New Egg=1\r\n");
            if (s.Pet != null) Pet(dir, s);
        }
    }

    static byte[] Text(string s) => Encoding.Latin1.GetBytes(s.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\0");

    static byte[] Odd(Spec s)
    {
        string young = s.Code + "KID", skin = s.Code + "SKIN";
        var ne = new NeImage { ModuleName = s.File, Room = 12 * 8 };
        ne.Resources.Add(("TAG", s.Code, Text(s.Name + "\nA stand-in breed\n")));
        ne.Resources.Add(("LNZ", s.Code, Text(Lnz(s, young, skin))));
        ne.Resources.Add(("LNZ", young, Text(YoungLnz(s))));
        ne.Resources.Add(("SCP", s.Code, Scp(s)));
        ne.Resources.Add(("TXT", s.Code + "_SND", Text("[Sounds]\n" + string.Join("\n", s.Sounds) + "\n")));
        ne.Resources.Add(("SDB", s.Code, Text(Sdb(s))));
        ne.Resources.Add(("WAV", Path.GetFileNameWithoutExtension(s.Sounds[s.TrickSound].Replace('\\', '/')).ToUpperInvariant(), Wav(s.Colour)));
        var (flh, flm) = Egg(s.Colour);
        ne.Resources.Add(("FLH", s.Code, flh));
        ne.Resources.Add(("FLM", s.Code, flm));
        ne.Resources.Add(("INF", s.Code, Text($"The {s.Name} is a stand-in breed.\nIt likes being tested.\n")));
        ne.Resources.Add(("DEF", s.Code, Text($"Favorite color: {s.Colour}\nPoison color: 200\n{s.Trick}:\nOther observations: none\n")));
        ne.Resources.Add(("STB", s.Code, Text($"[ODDBALLZ]\nstring0=Tickle the {s.Name}\nstring1=Feed it\n")));
        ne.Resources.Add(("BMP", skin, Art.Bmp(16, 16, (x, y) => (byte)(s.Colour + (x ^ y) % 8))));
        return ne.Build();
    }

    static string Lnz(Spec s, string young, string skin)
    {
        var t = new StringBuilder($"; {s.Name} breed file\n[Default Scales]\n256 ; pet scale\n240 ; ball scale\n[Ballz Info]\n");
        for (int i = 0; i < Art.Balls; i++)
            t.Append($"{s.Colour + i % 6}, 244, 0, {i % 3}, {(i == 24 ? 1 : -1)}, 0, 0, {(i == 0 ? 1 : -1)} {Art.BallNames[i]}\n");
        t.Append("[Eyes]\n40, 41\n42, 43\n[Omissions]\n53\n[Head Balls]\n");
        for (int i = 25; i <= 37; i++) t.Append(i + "\n");
        t.Append("[Key Balls]\n24\n[Head Enlargement]\n110\n[Project Ball]\n24, 37, 110\n");
        t.Append("[Move Up]\n24, 4\n[Move Foward]\n37, 3\n[Move Sideways]\n38, -2\n");
        // Ball 67 is part of the body (type 0); 68 and 69 are a prop group, from 15 up.
        t.Append("[Add Ball]\n; base, x, y, z, colour, outline colour, 0, fuzz, 0, outline, size, 8, group, texture\n");
        t.Append($"44, 0, -6, 8, {s.Colour}, 244, 0, 0, 0, -1, 10, 8, 0, -1\n");
        t.Append($"; Group {s.PropGroup}  {s.PropLabel}\n");
        t.Append($"24, 0, -30, 0, {s.Colour + 8}, 244, 0, 0, 0, 1, 14, 8, {s.PropGroup}, 0\n");
        t.Append($"68, 0, -14, 0, {s.Colour + 9}, 244, 0, 0, 0, 1, 9, 8, {s.PropGroup}, -1\n");
        t.Append("[Linez]\n");
        foreach (var (a, b) in new[] { (0, 1), (1, 2), (24, 37), (36, 37), (25, 37), (24, 0), (44, 67), (24, 68), (68, 69) })
            t.Append($"{a}, {b}, 1, -1, -1, -1, 100, 100\n");
        t.Append("[Default Linez Thickness]\n100\n");
        t.Append($"[Texture List]\n\\art\\textures\\cow2.bmp 1\n\\art\\textures\\{skin.ToLowerInvariant()}.bmp 0\n");
        t.Append($"[Little one]\n{young.ToLowerInvariant()}.lnz\n");
        return t.ToString();
    }

    static string YoungLnz(Spec s)
    {
        var t = new StringBuilder($"; young {s.Name}\n[Default Scales]\n128\n200\n[Ballz Info]\n");
        for (int i = 0; i < Art.Balls; i++) t.Append($"{s.Colour + 3}, 244, 0, 0, -1, 0, 0, -1, 5 {Art.BallNames[i]}\n");
        return t.ToString();
    }

    /// <summary>The SCP resource: N slots, header words, slot records, then the scripts.
    /// Trick actions start another action (verb 1) and play a sound (verb 2).</summary>
    static byte[] Scp(Spec s)
    {
        var scripts = new List<List<ushort[]>>();
        for (int k = 0; k < Slots; k++)
        {
            var list = new List<ushort[]>();
            if (Tricks.Contains(k))
            {
                list.Add(new ushort[] { 0x4001, (ushort)(s.Reach + k % 5), 0x4002, (ushort)s.TrickSound, 0x4005, (ushort)(k - 900) });
                list.Add(new ushort[] { 0x4006, (ushort)s.Colour });
            }
            // The actions the tricks reach are the breed's own.
            else if (k >= s.Reach && k < s.Reach + 5) list.Add(new ushort[] { 0x4003, (ushort)(s.Colour + k), 0x4002, 0 });
            else list.Add(new ushort[] { 0x4003, (ushort)(k & 0xFF), 0x4004 });
            scripts.Add(list);
        }
        int scriptWords = scripts.Sum(l => l.Sum(x => 1 + x.Length));
        // Enough header words to make the resource a whole number of 16-byte units.
        int header = 2;
        while ((2 + header + 8 * Slots + scriptWords) % 8 != 0) header++;
        var w = new List<ushort> { Slots, (ushort)header };
        for (int i = 0; i < header; i++) w.Add((ushort)(0x100 + i));
        int start = 0;
        for (int k = 0; k < Slots; k++)
        {
            int len = scripts[k].Sum(x => 1 + x.Length);
            w.AddRange(new[] { (ushort)scripts[k].Count, (ushort)(k % 7), (ushort)(k % 5), (ushort)(k % 3), (ushort)0, (ushort)(k >= 962 ? 1 : 0), (ushort)start, (ushort)len });
            start += len;
        }
        foreach (var x in scripts.SelectMany(l => l)) { w.Add((ushort)x.Length); w.AddRange(x); }
        return w.SelectMany(BitConverter.GetBytes).ToArray();
    }

    /// <summary>An event's 10 values; the reactions are values 1, 4 and 7.</summary>
    static int[] Values(Spec s, int ev)
    {
        var v = new int[10];
        v[0] = ev % 4; v[1] = 10 + ev; v[4] = 20 + ev; v[7] = -1;
        foreach (var r in s.Reactions.Where(r => r[0] == ev)) v[r[1]] = r[2];
        return v;
    }

    static string Row(IEnumerable<int> v) => "\t" + string.Join(" ", v.Select(x => x.ToString().PadLeft(4)));

    /// <summary>Reaction rows: an event and its 10 values.</summary>
    static string Sdb(Spec s) =>
        "; event and reactions\n" + string.Concat(Enumerable.Range(0, Events).Select(ev => Row(new[] { ev }.Concat(Values(s, ev))) + "\n"));

    /// <summary>A short 8-bit mono tone.</summary>
    static byte[] Wav(int pitch)
    {
        var pcm = Enumerable.Range(0, 800).Select(i => (byte)(128 + 60 * Math.Sin(i * pitch / 400.0))).ToArray();
        var b = new List<byte>();
        void S(string x) => b.AddRange(Encoding.ASCII.GetBytes(x));
        void I(int x) => b.AddRange(BitConverter.GetBytes(x));
        void H(short x) => b.AddRange(BitConverter.GetBytes(x));
        S("RIFF"); I(36 + pcm.Length); S("WAVE"); S("fmt "); I(16); H(1); H(1); I(8000); I(8000); H(1); H(8);
        S("data"); I(pcm.Length); b.AddRange(pcm);
        return b.ToArray();
    }

    /// <summary>The egg: 26 frames of 40-byte records (the pixel offset of frame i in record i+1)
    /// and four pictures they cycle through, byte 225 clear.</summary>
    static (byte[] Flh, byte[] Flm) Egg(int colour)
    {
        const int W = 24, H = 32, Frames = 26, Pictures = 4;
        var flm = new byte[W * H * Pictures];
        for (int p = 0; p < Pictures; p++)
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    double dx = (x - W / 2 + 0.5 + (p - 1.5) * 0.6) / (W / 2.0), dy = (y - H / 2 + 0.5) / (H / 2.0);
                    double d = dx * dx + dy * dy * (dy < 0 ? 1.2 : 1);
                    flm[p * W * H + y * W + x] = d > 1 ? (byte)225 : d > 0.8 ? (byte)(colour & 0xF0) : (byte)(colour + (int)(8 * (1 - d)) % 8);
                }
        var flh = new byte[4 + 40 * (Frames + 1)];
        BitConverter.GetBytes((short)Frames).CopyTo(flh, 0);
        for (int i = 0; i < Frames; i++)
        {
            int r = 4 + 40 * i;
            BitConverter.GetBytes((short)W).CopyTo(flh, r + 12);
            BitConverter.GetBytes((short)H).CopyTo(flh, r + 14);
            Encoding.Latin1.GetBytes("egg" + i).CopyTo(flh, r + 24);
            BitConverter.GetBytes(i % Pictures * W * H).CopyTo(flh, r + 40 + 4);
        }
        return (flh, flm);
    }

    /// <summary>The hatched pet: CODE.sav (name, then blank-line sections: colours, textures, the
    /// rest) and CODE.RMB with its reaction rows in "MTB Section 1".</summary>
    static void Pet(string dir, Spec s)
    {
        var sav = new List<string> { s.Pet!, s.Code, "" };
        sav.AddRange(Enumerable.Range(0, Art.Balls).Select(i => $"{s.Colour + i % 6} 0"));
        sav.Add("");
        sav.Add($"0 \\art\\textures\\cow2.bmp 1");
        sav.Add("");
        sav.Add("age 3");
        File.WriteAllText(Path.Combine(dir, s.Code + ".sav"), string.Join("\r\n", sav), Encoding.Latin1);
        var rmb = new List<string> { "RMB", "MTB Section 1", "; reactions by event" };
        rmb.AddRange(Enumerable.Range(0, Events).Select(ev => Row(Values(s, ev))));
        rmb.Add("MTB Section 2");
        rmb.Add("0");
        File.WriteAllText(Path.Combine(dir, s.Code + ".RMB"), string.Join("\r\n", rmb), Encoding.Latin1);
    }
}
