using System.IO;
using System.Text;

namespace OddLauncher;

/// <summary>
/// Textures a breed carries in its own file (BMP resources named after the bitmap), so that it works in
/// a game folder that lacks them.
/// </summary>
public static class BreedTextures
{
    /// <summary>The file at a game path such as \art\textures\cow2.bmp, matched part by part
    /// without regard to case, as the game finds it.</summary>
    static string GameFile(string gamePath)
    {
        string at = BreedStore.GameDir;
        foreach (var part in gamePath.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries))
            at = (Directory.Exists(at) ? Directory.EnumerateFileSystemEntries(at)
                .FirstOrDefault(e => Path.GetFileName(e).Equals(part, StringComparison.OrdinalIgnoreCase)) : null)
                ?? Path.Combine(at, part);
        return at;
    }

    /// <summary>The resource name a texture's bitmap goes under, as BreedModel looks it up.</summary>
    static string ResName(string path) => Path.GetFileNameWithoutExtension(path.Replace('\\', '/')).ToUpperInvariant();

    static Lnz ReadLnz(byte[] data, Dictionary<(string Type, string Id), (int Off, int Len)> res, string code)
    {
        var (off, len) = res[("LNZ", code)];
        return Lnz.Parse(Encoding.Latin1.GetString(data, off, len).TrimEnd('\0'));
    }

    /// <summary>Adds each listed texture the file lacks and the game folder has; returns how many.</summary>
    public static int EmbedUsed(string odd, IEnumerable<string> paths)
    {
        int n = 0;
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string file = GameFile(path);
            if (NeWriter.Has(odd, "BMP", ResName(path)) || !File.Exists(file)) continue;
            NeWriter.Add(odd, "BMP", ResName(path), File.ReadAllBytes(file));
            n++;
        }
        return n;
    }

    /// <summary>Writes back into the game folder every texture an enabled breed lists, lacks there and carries.</summary>
    public static void UnpackAll()
    {
        foreach (var b in BreedStore.List().Where(b => b.Enabled))
        {
            var odd = Directory.GetFiles(b.Folder, "*.odd", BreedStore.AnyCase).First();
            var data = File.ReadAllBytes(odd);
            var res = NeFile.Resources(data);
            foreach (var (path, _) in ReadLnz(data, res, BreedFiles.CodeOf(odd)).TextureList())
            {
                string file = GameFile(path);
                if (File.Exists(file) || !res.TryGetValue(("BMP", ResName(path)), out var at)) continue;
                // The resource is padded to whole units; the bitmap's own header gives its size.
                int size = BitConverter.ToInt32(data, at.Off + 2);
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                File.WriteAllBytes(file, data.AsSpan(at.Off, size > 0 && size <= at.Len ? size : at.Len).ToArray());
            }
        }
    }

    /// <summary>Puts the game texture <paramref name="name"/> into the breed's Texture List and packs it into the file.</summary>
    public static string Embed(string odd, string name)
    {
        string gamePath = "\\art\\textures\\" + Path.GetFileNameWithoutExtension(name).ToLowerInvariant() + ".bmp";
        string file = GameFile(gamePath);
        if (!File.Exists(file)) return "not among the game's textures";
        if (NeWriter.Has(odd, "BMP", ResName(gamePath))) return "already there";
        var data = File.ReadAllBytes(odd);
        var res = NeFile.Resources(data);
        string code = BreedFiles.CodeOf(odd);
        var lnz = ReadLnz(data, res, code);
        if (!lnz.TextureList().Any(t => t.Path.Equals(gamePath, StringComparison.OrdinalIgnoreCase)))
        {
            lnz.AppendRow("Texture List", gamePath + " 0", textRows: true);
            BreedFiles.Write(odd, code, lnz.Text, null);
        }
        NeWriter.Add(odd, "BMP", ResName(gamePath), File.ReadAllBytes(file));
        return "packed";
    }

    /// <summary>The breed's Texture List entries, each marked when the file carries its bitmap.</summary>
    public static List<string> Listed(string odd)
    {
        var data = File.ReadAllBytes(odd);
        var res = NeFile.Resources(data);
        return ReadLnz(data, res, BreedFiles.CodeOf(odd)).TextureList()
            .Select(t => t.Path + (res.ContainsKey(("BMP", ResName(t.Path))) ? " (in the file)" : "")).ToList();
    }
}
