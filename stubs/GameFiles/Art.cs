// Stand-in (stubs/): the game's shared art, made from formulas: a 256-colour palette, a body of
// 67 balls (ODDZREZ.DLL: BHD/ODD sizes, BDT/ODD76 frame-0 positions, OUT/PAL palette) and a
// few 8-bit textures.

using System.Text;

namespace GameFiles;

public static class Art
{
    public const int Balls = 67;

    static readonly int[][] Hues =
    {
        new[] { 255, 255, 255 }, new[] { 255, 60, 60 }, new[] { 255, 150, 40 }, new[] { 255, 230, 60 },
        new[] { 150, 255, 60 }, new[] { 40, 200, 80 }, new[] { 40, 220, 200 }, new[] { 60, 160, 255 },
        new[] { 60, 80, 255 }, new[] { 150, 70, 255 }, new[] { 230, 70, 230 }, new[] { 255, 120, 170 },
        new[] { 170, 120, 80 }, new[] { 120, 160, 120 }, new[] { 200, 200, 255 }, new[] { 255, 220, 200 },
    };

    /// <summary>16 hues of 16 shades each, darkest first.</summary>
    public static readonly (byte R, byte G, byte B)[] Palette = Enumerable.Range(0, 256).Select(i =>
    {
        int[] hue = Hues[i / 16];
        double shade = (i % 16 + 1) / 16.0;
        return ((byte)(hue[0] * shade), (byte)(hue[1] * shade), (byte)(hue[2] * shade));
    }).ToArray();

    /// <summary>Where each ball sits in frame 0, and its size: a round body on four legs with a
    /// head, a nose (37), ears, eyes and a tail.</summary>
    public static (short X, short Y, short Z, ushort Size)[] Body()
    {
        var b = new (short, short, short, ushort)[Balls];
        (short, short, short) Ring(int k, int of, double r, double y, double z0) =>
            ((short)(r * Math.Cos(2 * Math.PI * k / of)), (short)y, (short)(z0 + r * Math.Sin(2 * Math.PI * k / of)));
        for (int i = 0; i < 12; i++) { var (x, y, z) = Ring(i, 6, 18 + (i / 6) * 8, i < 6 ? -6 : 8, 0); b[i] = (x, y, z, 34); }
        for (int i = 12; i < 24; i++)
        {
            int leg = (i - 12) / 3, part = (i - 12) % 3;
            b[i] = ((short)(leg % 2 == 0 ? -16 : 16), (short)(22 + 12 * part), (short)(leg < 2 ? -14 : 14), 16);
        }
        b[24] = (0, -44, -10, 40);
        for (int i = 25; i < 37; i++) { var (x, y, z) = Ring(i - 25, 12, 16, -44, -10); b[i] = (x, y, z, 18); }
        b[37] = (0, -40, -34, 14);
        b[38] = (-14, -66, -8, 12); b[39] = (14, -66, -8, 12);
        b[40] = (-8, -50, -28, 10); b[41] = (8, -50, -28, 10);
        b[42] = (-8, -50, -32, 5); b[43] = (8, -50, -32, 5);
        for (int i = 44; i < 53; i++) b[i] = (0, (short)(-4 - 3 * (i - 44)), (short)(30 + 5 * (i - 44)), (ushort)(14 - (i - 44)));
        for (int i = 53; i < Balls; i++) { var (x, y, z) = Ring(i - 53, 14, 26, 2, 0); b[i] = (x, y, z, 20); }
        return b;
    }

    public static readonly string[] BallNames = Enumerable.Range(0, Balls).Select(i => i switch
    {
        2 => "belly", 24 => "head", 37 => "nose", 38 => "left_ear", 39 => "right_ear",
        40 => "left_eye", 41 => "right_eye", 42 => "left_iris", 43 => "right_iris",
        < 12 => "body" + i, < 24 => "leg" + ((i - 12) / 3) + "_" + ((i - 12) % 3),
        < 37 => "head" + (i - 25), < 53 => "tail" + (i - 44), _ => "side" + (i - 53),
    }).ToArray();

    public static byte[] Dll()
    {
        var body = Body();
        var bhd = new byte[28 + 2 * Balls];
        BitConverter.GetBytes((ushort)Balls).CopyTo(bhd, 6);
        for (int i = 0; i < Balls; i++) BitConverter.GetBytes(body[i].Size).CopyTo(bhd, 28 + 2 * i);
        // Frame 0 of the animation sits 79 + 32604 + 16 bytes into BDT/ODD76.
        const int frame0 = 79 + 32604 + 16;
        var bdt = new byte[frame0 + 6 * Balls];
        for (int i = 0; i < Balls; i++)
        {
            BitConverter.GetBytes(body[i].X).CopyTo(bdt, frame0 + 6 * i);
            BitConverter.GetBytes(body[i].Y).CopyTo(bdt, frame0 + 6 * i + 2);
            BitConverter.GetBytes(body[i].Z).CopyTo(bdt, frame0 + 6 * i + 4);
        }
        // OUT/PAL: quoted hex triples, the first one a header that readers skip.
        var pal = new StringBuilder("PAL '00 00 00'\r\n");
        foreach (var (r, g, b) in Palette) pal.Append($"'{r:X2} {g:X2} {b:X2}'\r\n");
        var ne = new NeImage { ModuleName = "ODDZREZ" };
        ne.Resources.Add(("BHD", "ODD", bhd));
        ne.Resources.Add(("BDT", "ODD76", bdt));
        ne.Resources.Add(("OUT", "PAL", Encoding.Latin1.GetBytes(pal.ToString())));
        return ne.Build();
    }

    /// <summary>An 8-bit BMP file with the palette, the top row given first by the pixel function.</summary>
    public static byte[] Bmp(int w, int h, Func<int, int, byte> pixel)
    {
        int stride = (w + 3) & ~3, pix = 14 + 40 + 1024;
        var b = new byte[pix + stride * h];
        b[0] = (byte)'B'; b[1] = (byte)'M';
        BitConverter.GetBytes(b.Length).CopyTo(b, 2); BitConverter.GetBytes(pix).CopyTo(b, 10);
        BitConverter.GetBytes(40).CopyTo(b, 14); BitConverter.GetBytes(w).CopyTo(b, 18); BitConverter.GetBytes(h).CopyTo(b, 22);
        b[26] = 1; b[28] = 8; BitConverter.GetBytes(256).CopyTo(b, 46);
        for (int i = 0; i < 256; i++) { b[54 + 4 * i] = Palette[i].B; b[55 + 4 * i] = Palette[i].G; b[56 + 4 * i] = Palette[i].R; }
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++) b[pix + (h - 1 - y) * stride + x] = pixel(x, y);
        return b;
    }

    /// <summary>The game's textures folder: cow spots, stripes and dots.</summary>
    public static void Textures(string dir)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "COW2.BMP"), Bmp(32, 32, (x, y) =>
            (byte)(((x / 8 + y / 8) % 3 == 0 && (x * 7 + y * 3) % 11 > 3) ? 2 : 15)));
        File.WriteAllBytes(Path.Combine(dir, "STRIPES.BMP"), Bmp(32, 32, (x, y) => (byte)((x + y) / 4 % 2 == 0 ? 31 : 127)));
        File.WriteAllBytes(Path.Combine(dir, "DOTS.BMP"), Bmp(32, 32, (x, y) =>
            (byte)((x % 8 - 4) * (x % 8 - 4) + (y % 8 - 4) * (y % 8 - 4) < 6 ? 143 : 60)));
    }
}
