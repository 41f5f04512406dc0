using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OddLauncher;

/// <summary>
/// The NE text resources: read up to the first zero, written with CRLF lines and one terminating zero.
/// </summary>
public static class BreedText
{
    /// <summary>
    /// Returns null when the resource is missing. Reading stops at the first zero, the resource
    /// size or the end of the file, whichever comes first.
    /// </summary>
    public static string? Read(byte[] d, Dictionary<(string Type, string Code), (int Offset, int Size)> res, string type, string code)
    {
        if (!res.TryGetValue((type, code), out var loc)) return null;
        int z = 0;
        while (z < loc.Size && loc.Offset + z < d.Length && d[loc.Offset + z] != 0) z++;
        return Encoding.Latin1.GetString(d, loc.Offset, z);
    }

    /// <summary>The payload with CRLF lines and one terminating zero.</summary>
    public static byte[] Bytes(string text) =>
        Encoding.Latin1.GetBytes(text.Replace("\r\n", "\n").Replace("\n", "\r\n") + "\0");

    /// <summary>The values of the stringN= lines that carry the hints.</summary>
    public static List<string> Hints(string? stb)
    {
        var lines = new List<string>();
        if (stb == null) return lines;
        // Dropping CR lets CRLF and LF text both work.
        foreach (string raw in stb.Replace("\r", "").Split('\n'))
        {
            int i = raw.IndexOf('=');
            // Any line starting with "string", whatever its number, counts. The value is
            // everything after the first '=', so it may contain further '='.
            if (raw.StartsWith("string", StringComparison.OrdinalIgnoreCase) && i > 0)
                lines.Add(raw[(i + 1)..]);
        }
        return lines;
    }

    public static string HintsText(IEnumerable<string> hints)
    {
        // Hints are renumbered from string0 in the order given.
        var sb = new StringBuilder("[ODDBALLZ]\r\n");
        int i = 0;
        foreach (string h in hints) sb.Append($"string{i++}={h}\r\n");
        return sb.ToString();
    }

    /// <summary>The first frame of a .odd's floater animation.</summary>
    public static BitmapSource? EggPicture(string odd, Color[] palette, int scale = 3) =>
        Egg.Read(odd)?.Picture(0, palette, scale);

    /// <summary>The SHA-1 of the floater's picture data without its trailing zeros, to tell
    /// which levels share the same floater.</summary>
    public static string? EggKey(string odd)
    {
        byte[] d = File.ReadAllBytes(odd);
        var res = NeFile.Resources(d);
        string? code = res.Keys.Where(k => k.Type == "TAG").Select(k => k.Id).FirstOrDefault();
        if (code == null || !res.TryGetValue(("FLM", code), out var f)) return null;
        int len = Math.Min(f.Len, d.Length - f.Off);
        while (len > 0 && d[f.Off + len - 1] == 0) len--;
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(d.AsSpan(f.Off, len)));
    }

    /// <summary>Copies the whole floater animation from one .odd into another, as it stands.</summary>
    public static void CopyEgg(string fromOdd, string toOdd, string toCode)
    {
        byte[] d = File.ReadAllBytes(fromOdd);
        var res = NeFile.Resources(d);
        // Unlike Egg.Read, this throws when the source has no TAG, FLH or FLM. The data is written
        // under the target's code, not the source's.
        string code = res.Keys.Where(k => k.Type == "TAG").Select(k => k.Id).First();
        var (o1, s1) = res[("FLH", code)]; var (o2, s2) = res[("FLM", code)];
        NeWriter.Replace(toOdd, "FLH", toCode, d.AsSpan(o1, s1).ToArray());
        NeWriter.Replace(toOdd, "FLM", toCode, d.AsSpan(o2, s2).ToArray());
    }
}
