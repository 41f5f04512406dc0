using System.IO;

namespace OddLauncher;

/// <summary>The sample breed: a stock breed's file with a few edits, saved as "Sample" and read back.</summary>
public static class SampleBreed
{
    public static List<string> Build(string dir)
    {
        var log = new List<string>();
        var stock = BreedStore.List().First(b => BreedFiles.IsStock(b.FileName));
        string odd = Path.Combine(dir, "SAMPLE.ODD");
        Directory.CreateDirectory(dir);
        File.Copy(Directory.GetFiles(stock.Folder, "*.odd", BreedStore.AnyCase).First(), odd, true);
        log.Add($"copied {stock.Title} ({stock.FileName}) as the sample breed");

        var skel = Skeleton.Load(BreedStore.GameDir);
        var m = BreedModel.Load(odd, skel);
        BreedEdits.SetColour(m, m.Balls[2], 105);
        log.Add("belly colour set to 105");
        BreedEdits.SetSize(m, m.Balls[24], 20);
        log.Add("head size difference set to 20");
        int added = BreedEdits.AddBall(m, 24, 0, -20, 0, 60, 12);
        BreedEdits.Connect(m, 24, added);
        log.Add($"added ball {added} on the head, joined to it");
        BreedFiles.Write(odd, m.Code, m.Lnz.Text, "Sample");
        log.Add("saved as Sample");

        var r = BreedModel.Load(odd, skel);
        log.Add($"reloaded: {r.BreedName}, {r.Balls.Count} balls, belly colour {r.Balls[2].Color}, "
            + $"ball {added} on {r.Balls[added].Base}, {r.Lines.Count(l => l.A == added || l.B == added)} line(s) to it");
        return log;
    }
}
