using System.IO;
using System.IO.Compression;

namespace OddLauncher;

/// <summary>
/// Where the launcher keeps the game and the breeds: the Data folder beside it holds the engine
/// (Data\Engine), the runnable game folder (Data\Game, its breeds in Eggz) and the breeds the user
/// has switched off (Data\Disabled).
/// </summary>
public static class BreedStore
{
    /// <summary>File names match without regard to case, as on Windows.</summary>
    internal static readonly EnumerationOptions AnyCase = new() { MatchCasing = MatchCasing.CaseInsensitive };

    /// <summary>The folder the launcher runs from; its logs and crash.log go here.</summary>
    public static string Root { get; set; } = AppContext.BaseDirectory;

    static string Data => Path.Combine(Root, "Data");
    public static string GameExe => Path.Combine(Data, "Engine", "OddballzGame.exe");
    public static string GameDir => Path.Combine(Data, "Game");
    public static string Eggz => Path.Combine(GameDir, "Eggz");
    public static string Disabled => Path.Combine(Data, "Disabled");

    /// <summary>The Data folder that came with the launcher is next to it.</summary>
    public static bool Locate() => Directory.Exists(Data);

    /// <summary>The engine is there, so the launcher builds its own game folder.</summary>
    public static bool BuildsOwnGame => File.Exists(GameExe);

    public static bool HasGameFiles => File.Exists(Path.Combine(GameDir, "ODDBALLZ.WAD"));

    /// <summary>Every breed folder of Eggz (enabled) and Disabled (disabled), each sorted by title.</summary>
    public static List<Breed> List()
    {
        var list = new List<Breed>();
        foreach (var (root, enabled) in new[] { (Eggz, true), (Disabled, false) })
        {
            if (!Directory.Exists(root)) continue;
            var breeds = new List<Breed>();
            foreach (var folder in Directory.GetDirectories(root))
            {
                var odd = Directory.GetFiles(folder, "*.odd", AnyCase).FirstOrDefault();
                if (odd == null) continue;
                string file = Path.GetFileNameWithoutExtension(odd).ToUpperInvariant();
                var b = new Breed
                {
                    Folder = folder, FileName = file, BreedName = NeFile.BreedName(odd), Enabled = enabled,
                    Detail = Path.GetFileName(odd) + (BreedFiles.IsStock(file) ? ", came with the game" : ", added"),
                };
                // A breed file without a TAG has no code, and so no pet.
                string? sav = null;
                try { sav = BreedFiles.PetSave(folder, BreedFiles.CodeOf(odd)); } catch { }
                if (sav != null)
                {
                    b.Hatched = true;
                    b.PetName = File.ReadLines(sav, System.Text.Encoding.Latin1).FirstOrDefault()?.Trim();
                }
                breeds.Add(b);
            }
            list.AddRange(breeds.OrderBy(b => b.Title, StringComparer.OrdinalIgnoreCase));
        }
        return list;
    }

    /// <summary>Installs each .odd (with its .odx) and every .odd inside each .zip; returns a line per breed or problem.</summary>
    public static List<string> Install(IEnumerable<string> paths)
    {
        var report = new List<string>();
        var given = paths.ToList();
        foreach (var path in given)
        {
            string name = Path.GetFileName(path), ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext == ".odd") report.Add(InstallOdd(path, name));
            else if (ext == ".zip") report.AddRange(InstallZip(path));
            // An .odx goes in with its .odd.
            else if (ext == ".odx" && given.Any(p => p.Equals(Path.ChangeExtension(path, ".odd"), StringComparison.OrdinalIgnoreCase))) continue;
            else if (ext == ".odx") report.Add(name + ": this is part of a breed; add the .odd file that goes with it");
            else report.Add(name + ": not a breed file (.odd or .zip)");
        }
        return report;
    }

    static IEnumerable<string> InstallZip(string zip)
    {
        var tmp = Path.Combine(Path.GetTempPath(), "oddzip" + Guid.NewGuid().ToString("N"));
        try
        {
            ZipFile.ExtractToDirectory(zip, tmp);
            var odds = Directory.GetFiles(tmp, "*.odd", new EnumerationOptions { MatchCasing = MatchCasing.CaseInsensitive, RecurseSubdirectories = true });
            if (odds.Length == 0) return new[] { Path.GetFileName(zip) + ": no breeds in it" };
            return odds.Select(o => InstallOdd(o, Path.GetFileName(zip) + " / " + Path.GetFileName(o))).ToList();
        }
        catch (InvalidDataException) { return new[] { Path.GetFileName(zip) + ": not a readable zip file" }; }
        finally { try { Directory.Delete(tmp, true); } catch { } }
    }

    static string InstallOdd(string odd, string shown)
    {
        if (!NeFile.IsNe(odd)) return shown + ": not a breed file";
        string file = BreedFiles.CleanFileName(Path.GetFileNameWithoutExtension(odd));
        if (file.Length > 8) file = file[..8];
        if (file.Length == 0) return shown + ": its file name has no letters or digits";
        if (BreedFiles.Exists(file)) return shown + $": a breed called {file} is already installed";
        string dir = Path.Combine(Eggz, file);
        Directory.CreateDirectory(dir);
        File.Copy(odd, Path.Combine(dir, file + ".ODD"));
        var odx = Directory.GetFiles(Path.GetDirectoryName(Path.GetFullPath(odd))!, Path.GetFileNameWithoutExtension(odd) + ".odx", AnyCase).FirstOrDefault();
        if (odx != null) File.Copy(odx, Path.Combine(dir, file + ".ODX"));
        File.WriteAllText(Path.Combine(dir, file + ".INI"), "[ODDBALLZ]\r\nBrand New Egg=1\r\n");
        return shown + $": added {NeFile.BreedName(odd) ?? file} as {file}";
    }

    /// <summary>Moves the breed's folder between Eggz and Disabled.</summary>
    public static void SetEnabled(Breed b, bool on)
    {
        if (b.Enabled == on) return;
        string to = Path.Combine(on ? Eggz : Disabled, Path.GetFileName(b.Folder));
        Directory.CreateDirectory(Path.GetDirectoryName(to)!);
        Directory.Move(b.Folder, to);
    }

    /// <summary>Makes the breed a fresh egg: the pet's files (CODE.*) go, and the INI is a new egg's.</summary>
    /// <returns>How many files went.</returns>
    public static int ResetPet(Breed b, bool backup)
    {
        var odd = Directory.GetFiles(b.Folder, "*.odd", AnyCase).First();
        string code = BreedFiles.CodeOf(odd);
        var own = new[] { ".ODD", ".ODX", ".INI" }.Select(e => Path.GetFileNameWithoutExtension(odd) + e).ToList();
        int n = 0;
        foreach (var f in Directory.GetFiles(b.Folder))
        {
            string name = Path.GetFileName(f);
            if (!name.StartsWith(code + ".", StringComparison.OrdinalIgnoreCase) || own.Contains(name, StringComparer.OrdinalIgnoreCase)) continue;
            if (backup) Recycle(f); else File.Delete(f);
            n++;
        }
        File.WriteAllText(Path.Combine(b.Folder, Path.GetFileNameWithoutExtension(odd) + ".INI"), "[ODDBALLZ]\r\nBrand New Egg=1\r\n");
        return n;
    }

    /// <summary>Windows only: sends a file to the Recycle Bin.</summary>
    static void Recycle(string file) =>
        Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(file,
            Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
}
