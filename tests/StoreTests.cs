/*
 * Tests the launcher's breed store on a new launcher folder for each test, made by NewRoot, which
 * copies a game folder into Data\Game and points the static BreedStore.Root at it. Tests install,
 * list, disable, reset and duplicate breeds, and apply options to a game start. Because Root is
 * static, the launcher collection runs these tests one at a time alongside TricksTests.
 */
using System.Diagnostics;
using System.IO.Compression;
using OddLauncher;
using Xunit;

namespace Tests;

/// <summary>The main window's jobs, through the launcher's classes as MainWindow calls them.</summary>
[Collection("launcher")]
public class StoreTests
{
    /// <summary>A launcher folder whose Data\Game is a copy of the stand-in game folder.</summary>
    public static string NewRoot()
    {
        var root = Stand.Temp();
        Stand.Copy(Stand.Game(), Path.Combine(root, "Data", "Game"));
        BreedStore.Root = root;
        return root;
    }

    /// <summary>
    /// Single throws unless exactly one listed breed has that file name, so a missing or doubled
    /// breed fails the test here.
    /// </summary>
    static Breed Get(string file) => BreedStore.List().Single(b => b.FileName == file);

    [Fact]
    public void InstallsAnOddAZipAndRefusesOthers()
    {
        var root = NewRoot();
        var src = Stand.Temp();
        File.Copy(Path.Combine(BreedStore.Eggz, "ZOTT", "ZOTT.odd"), Path.Combine(src, "newzott.odd"));
        File.Copy(Path.Combine(BreedStore.Eggz, "HONKER", "HONKER.odd"), Path.Combine(src, "zipped.odd"));
        var zip = Path.Combine(src, "breeds.zip");
        // The .odd sits in a subfolder of the zip, and its entry's file name gives the installed
        // name.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntryFromFile(Path.Combine(src, "zipped.odd"), "in/zipped.odd");
        var text = Path.Combine(src, "readme.odd");
        // The file has the .odd extension but holds text, so install must judge it by its content.
        File.WriteAllText(text, "not a breed");

        var report = BreedStore.Install(new[] { Path.Combine(src, "newzott.odd"), zip, text });

        // Install reports one line per input, in input order.
        Assert.Equal(3, report.Count);
        // The installed name comes from the file name in upper case, while the title Zott comes
        // from the breed data.
        Assert.Contains("added Zott as NEWZOTT", report[0]);
        Assert.Contains("added Honker as ZIPPED", report[1]);
        Assert.Contains("not a breed file", report[2]);
        Assert.True(File.Exists(Path.Combine(BreedStore.Eggz, "NEWZOTT", "NEWZOTT.ODD")));
        // A zip-installed breed gets an INI that marks it as a brand new egg, with CRLF line ends.
        Assert.Equal("[ODDBALLZ]\r\nBrand New Egg=1\r\n", File.ReadAllText(Path.Combine(BreedStore.Eggz, "ZIPPED", "ZIPPED.INI")));
        Assert.False(Directory.Exists(Path.Combine(BreedStore.Eggz, "README")));
    }

    [Fact]
    public void InstallRulesTakenNameAndEmptyZip()
    {
        NewRoot();
        var src = Stand.Temp();
        var odd = Path.Combine(src, "honker.odd");
        File.Copy(Path.Combine(BreedStore.Eggz, "HONKER", "HONKER.odd"), odd);
        var zip = Path.Combine(src, "empty.zip");
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create)) z.CreateEntry("notes.txt");
        var report = BreedStore.Install(new[] { odd, zip });
        // HONKER already exists in the game copy, so the name is refused even though the source
        // file sits elsewhere.
        Assert.Contains("a breed called HONKER is already installed", report[0]);
        Assert.Contains("no breeds in it", report[1]);
        // Neither input added a breed, so only the game copy's two remain.
        Assert.Equal(2, BreedStore.List().Count);
    }

    [Fact]
    public void ListsEnabledDisabledAndHatched()
    {
        NewRoot();
        BreedStore.SetEnabled(Get("HONKER"), false);
        var list = BreedStore.List();
        Assert.Equal(new[] { "Zott", "Honker" }, list.Select(b => b.Title));
        var zott = list[0];
        Assert.True(zott.Enabled); Assert.True(zott.Hatched);
        // Zott is hatched in the game copy, and its status joins Hatched with the pet's name.
        Assert.Equal("Sparky", zott.PetName);
        Assert.Equal("Hatched: Sparky", zott.Status);
        Assert.Equal("ZOTT.odd, came with the game", zott.Detail);
        Assert.Equal("Disabled", list[1].Status);
    }

    [Fact]
    public void DisablesAndEnablesAgain()
    {
        NewRoot();
        BreedStore.SetEnabled(Get("HONKER"), false);
        // Disabling moves the breed's folder from Eggz to Disabled, and enabling moves it back
        // together with its .odd file.
        Assert.True(Directory.Exists(Path.Combine(BreedStore.Disabled, "HONKER")));
        Assert.False(Directory.Exists(Path.Combine(BreedStore.Eggz, "HONKER")));
        BreedStore.SetEnabled(Get("HONKER"), true);
        Assert.True(Get("HONKER").Enabled);
        Assert.True(File.Exists(Path.Combine(BreedStore.Eggz, "HONKER", "HONKER.odd")));
    }

    [Fact]
    public void ResetsThePetToAFreshEgg()
    {
        NewRoot();
        var folder = Get("ZOTT").Folder;
        // This marks the egg as hatched and adds a save backup, so the reset has a file to remove
        // and an INI to rewrite.
        File.WriteAllText(Path.Combine(folder, "ZOTT.INI"), "[ODDBALLZ]\r\nBrand New Egg=0\r\n");
        File.WriteAllText(Path.Combine(folder, "ZT.sav.before-edit"), "an earlier save");
        Assert.Equal(3, BreedStore.ResetPet(Get("ZOTT"), false));
        var zott = Get("ZOTT");
        Assert.False(zott.Hatched);
        Assert.Equal(new[] { "ZOTT.INI", "ZOTT.odd" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order());
        Assert.Equal("[ODDBALLZ]\r\nBrand New Egg=1\r\n", File.ReadAllText(Path.Combine(folder, "ZOTT.INI")));
    }

    [Fact]
    public void DuplicatesABreedAndRefusesATakenName()
    {
        NewRoot();
        var src = Get("HONKER");
        var code = BreedFiles.CodeOf(Directory.GetFiles(src.Folder, "*.odd").First());
        // The new .odd takes the folder name in upper case and keeps the source's code HK.
        var dest = BreedFiles.Duplicate(src.Folder, "honk2", "Honk Two", code, null);
        var copy = BreedStore.List().Single(b => b.Folder == dest);
        Assert.Equal("Honk Two", copy.Title);
        Assert.Equal("Unhatched egg", copy.Status);
        Assert.Equal("HK", BreedFiles.CodeOf(Path.Combine(dest, "HONK2.ODD")));
        // Names are compared without regard to case, so after honk2 the name HONK2 is refused.
        Assert.Throws<ArgumentException>(() => BreedFiles.Duplicate(src.Folder, "HONK2", "Again", code, null));
        Assert.Throws<ArgumentException>(() => BreedFiles.Duplicate(src.Folder, "TOOLONGNAME", "Long", code, null));
    }

    [Fact]
    public void OptionsGoIntoTheGameStart()
    {
        NewRoot();
        var start = new ProcessStartInfo("game");
        start.Environment["RECOMP_CRASHLOG"] = Path.Combine(BreedStore.Root, "crash.log");
        // With no options saved, Apply leaves the crash log variable in place.
        Settings.Apply(start);
        Assert.True(start.Environment.ContainsKey("RECOMP_CRASHLOG"));
        Settings.Set("Monitor", "DISPLAY2");
        Settings.Set("CrashLog", "0");
        Assert.Equal("DISPLAY2", Settings.Get("Monitor"));
        Assert.Null(Settings.Get("Nothing"));
        // Once CrashLog is set to 0, Apply removes RECOMP_CRASHLOG from the start's environment.
        Settings.Apply(start);
        Assert.False(start.Environment.ContainsKey("RECOMP_CRASHLOG"));
    }
}
