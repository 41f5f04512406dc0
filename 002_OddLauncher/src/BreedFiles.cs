using System;
using System.IO;
using System.Linq;

namespace OddLauncher;

/// <summary>Breed files: copying, writing back, and the pets saved from them.</summary>
public static class BreedFiles
{

    // The breeds that come with the game.
    public static readonly string[] Stock =
    {
        "102", "DYNAROO", "GRINNZ", "HONKER", "JESTER", "LIPS", "MODVARK",
        "NORVIL", "QUADRPUS", "SKORCH", "SNOWBO", "WALRET", "ZOTT",
    };

    public static bool IsStock(string fileName) =>
        Stock.Contains(fileName.ToUpperInvariant());

    /// <summary>The breed's code: the name of its TAG resource.</summary>
    public static string CodeOf(string odd)
    {
        var res = NeFile.Resources(File.ReadAllBytes(odd));
        // Throws if the ODD has no TAG resource.
        return res.Keys.First(k => k.Type == "TAG").Id;
    }

    /// <summary>What the app offers for a new breed's file name.</summary>
    public static string CleanFileName(string s) =>
        new((s ?? "").ToUpperInvariant().Where(c => char.IsLetterOrDigit(c) || c == '_').ToArray());

    public static bool Exists(string file) =>
        Directory.Exists(Path.Combine(BreedStore.Eggz, file)) ||
        Directory.Exists(Path.Combine(BreedStore.Disabled, file));

    /// <summary>A file name that is not taken, from <paramref name="from"/>: FROM2, FROM3, ...</summary>
    /// <remarks>Breed file names are eight letters at most, so the prefix is trimmed to make room for the
    /// number rather than overflowing it.</remarks>
    public static string SuggestFile(string from)
    {
        // Six characters leave room for two digits within eight: QUADRPUS gives QUADRP2.
        string baseName = from.Length > 6 ? from.Substring(0, 6) : from;
        for (int i = 2; i < 100; i++)
        {
            var name = (baseName + i).ToUpperInvariant();
            if (!Exists(name)) return name;
        }
        return baseName + "X";
    }

    /// <summary>Make an enabled copy of a breed under a new file name and return its folder.</summary>
    /// <remarks>The copy is marked as a brand-new egg in its INI; if anything fails, its folder is removed.</remarks>
    public static string Duplicate(string srcFolder, string file, string name, string code, string lnzText)
    {
        file = CleanFileName(file);
        if (file.Length == 0 || file.Length > 8) throw new ArgumentException("the file name must be 1 to 8 letters or digits");
        if (Exists(file)) throw new ArgumentException($"a breed called {file} already exists");

        string dir = Path.Combine(BreedStore.Eggz, file);
        // The folder is created before the try, so the catch removes it along with any partial
        // copies.
        Directory.CreateDirectory(dir);
        try
        {
            var odd = Directory.GetFiles(srcFolder, "*.odd").First();
            var dest = Path.Combine(dir, file + ".ODD");
            File.Copy(odd, dest);
            var odx = Directory.GetFiles(srcFolder, "*.odx").FirstOrDefault();
            if (odx != null) File.Copy(odx, Path.Combine(dir, file + ".ODX"));
            File.WriteAllText(Path.Combine(dir, file + ".INI"), "[ODDBALLZ]\r\nBrand New Egg=1\r\n");

            Write(dest, code, lnzText, name);
            return dir;
        }
        catch
        {
            // A failed cleanup is ignored so that the original exception is the one rethrown.
            try { Directory.Delete(dir, recursive: true); } catch { }
            throw;
        }
    }

    /// <summary>The pet the game keeps for a breed — <c>{code}.sav</c> — if it has one.</summary>
    public static string PetSave(string folder, string code)
    {
        var f = Path.Combine(folder, code + ".sav");
        return File.Exists(f) ? f : null;
    }

    /// <summary>Put a breed's look into the save of the pet that breed owns.</summary>
    /// <remarks>The save is split into sections by blank lines. The lines between the first and second
    /// blank line are replaced by one colour line per ball, and those between the second and third by
    /// one line per textured ball. The save is backed up first.</remarks>
    /// <returns>False if no pet uses this breed.</returns>
    public static bool UpdatePetLook(string folder, BreedModel m)
    {
        var sav = PetSave(folder, m.Code);
        if (sav == null) return false;

        // Latin-1 maps each byte to one char, so unchanged lines are written back byte for byte.
        var lines = File.ReadAllText(sav, System.Text.Encoding.Latin1).Split("\r\n").ToList();
        // Blank lines divide the file into its sections.
        var blanks = Enumerable.Range(0, lines.Count).Where(i => lines[i].Length == 0).ToList();
        if (blanks.Count < 2) throw new System.IO.InvalidDataException("the pet's save file is not in the expected format");
        int start = blanks[0] + 1;                  // where the colour list begins
        int lookStart = blanks[1];                  // the blank line after it
        int lookEnd = blanks[1] + 1;                // and where the texture list begins
        // With no third blank line, the texture list runs to the end of the file.
        int after = blanks.Count > 2 ? blanks[2] : lines.Count;

        // Added balls with a nonzero group get no line. Lines follow ball index.
        var balls = m.Balls.Where(b => !b.Added || b.Group == 0).OrderBy(b => b.Index).ToList();
        var colour = balls.Select(b => $"{b.Color} 0").ToList();
        var texList = m.Lnz.TextureList();
        var tex = balls.Where(b => b.Texture >= 0 && b.Texture < texList.Count)
                       .Select(b => $"{b.Index} {texList[b.Texture].Path} {(texList[b.Texture].Single ? 1 : 0)}")
                       .ToList();

        // Backed up so a bad write is not the only copy.
        File.Copy(sav, sav + ".before-edit", overwrite: true);
        // Kept: everything up to and including the first blank line, then the new colours, then
        // the second blank line, then the new texture lines, then everything from the third blank
        // line on.
        var outLines = lines.Take(start).Concat(colour).Concat(lines.Skip(lookStart).Take(lookEnd - lookStart))
                            .Concat(tex).Concat(lines.Skip(after)).ToList();
        File.WriteAllText(sav, string.Join("\r\n", outLines), System.Text.Encoding.Latin1);
        return true;
    }

    /// <summary>The name of the young's LNZ: the first entry of the adult's last "Little one" section,
    /// without folder or extension.</summary>
    public static string YoungName(Lnz adult)
    {
        // When there are several "Little one" sections the last one wins. With none, the section
        // is null and so is the result.
        var section = adult.Sections.LastOrDefault(s => s.Name.Equals("Little one", StringComparison.OrdinalIgnoreCase)).Lines;
        // Blank lines and lines starting with ';' are skipped.
        var path = section?.Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0 && !l.StartsWith(";"));
        return path == null ? null : Path.GetFileNameWithoutExtension(path).ToUpperInvariant();
    }

    /// <summary>Make the ODD's young copy of the breed agree with its adult copy's look.</summary>
    /// <remarks>The first eight columns of each "Ballz Info" row are copied from the adult into the
    /// young's LNZ inside the ODD.</remarks>
    /// <returns>False if the ODD has no LNZ under the young's name.</returns>
    public static bool SyncYoung(string odd, string adultText)
    {
        var adult = Lnz.Parse(adultText.Replace("\r\n", "\n"));
        var name = YoungName(adult);
        if (name == null) return false;

        var data = File.ReadAllBytes(odd);
        if (!NeFile.Resources(data).TryGetValue(("LNZ", name), out var at)) return false;
        // TrimEnd drops the resource's trailing NUL padding.
        var young = Lnz.Parse(System.Text.Encoding.Latin1.GetString(data, at.Off, at.Len).TrimEnd('\0').Replace("\r\n", "\n"));

        var ba = adult.Rows("Ballz Info"); var by = young.Rows("Ballz Info");
        // Only rows both LNZs have are touched, and only their first 8 columns. A short young row
        // is padded with 0 before the value is set.
        for (int i = 0; i < Math.Min(ba.Count, by.Count); i++)
            for (int c = 0; c < ba[i].Length && c < 8; c++)
                if (c >= by[i].Length || by[i][c] != ba[i][c]) { young.EnsureColumns("Ballz Info", i, c, 0); young.SetValue("Ballz Info", i, c, ba[i][c]); }

        NeWriter.Replace(odd, "LNZ", name, System.Text.Encoding.Latin1.GetBytes(young.Text.Replace("\n", "\r\n")));
        return true;
    }

    /// <summary>Put the breed's text — its LNZ and, where given, its name — back into its ODD.</summary>
    public static void Write(string odd, string code, string lnzText, string name)
    {
        if (lnzText != null)
            NeWriter.Replace(odd, "LNZ", code,
                System.Text.Encoding.Latin1.GetBytes(lnzText.Replace("\r\n", "\n").Replace("\n", "\r\n")));

        // Run after the adult's LNZ is written, so that SyncYoung reads the ODD as it now is.
        if (lnzText != null) SyncYoung(odd, lnzText);

        if (!string.IsNullOrWhiteSpace(name))
        {
            // Keep everything after the first line.
            var data = File.ReadAllBytes(odd);
            var found = NeFile.Resources(data);
            var (off, len) = found[("TAG", code)];
            var old = System.Text.Encoding.Latin1.GetString(data, off, len).TrimEnd('\0');
            int nl = old.IndexOf('\n');
            // The old name is everything up to the first newline, including its '\r'; the rest is
            // kept as it was.
            var rest = nl >= 0 ? old.Substring(nl + 1) : "";
            NeWriter.Replace(odd, "TAG", code,
                System.Text.Encoding.Latin1.GetBytes(name.Trim() + "\r\n" + rest));
        }
    }
}
