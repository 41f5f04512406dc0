using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OddLauncher;

/// <summary>Editing breeds: balls, colours, sizes.</summary>
public static class BreedEdits
{
    /// <summary>The game allows at most this many balls in a breed.</summary>
    public const int MaxBalls = 255;

    /// <summary>Add a ball attached to one that already exists; returns its index.</summary>
    /// <remarks>Column 11 of the new "Add Ball" row is taken from another added ball on the same base,
    /// or is 8 when there is none.</remarks>
    public static int AddBall(BreedModel m, int baseBall, int x, int y, int z, int color, int size, int texture = -1, int outline = -1, int outlineColor = 0, int group = 0)
    {
        // The limit is checked before anything is appended, so a full breed is left unchanged.
        if (m.Balls.Count >= MaxBalls)
            throw new InvalidOperationException($"the game allows at most {MaxBalls} balls in a breed");
        if (baseBall < 0 || baseBall >= m.Balls.Count)
            throw new ArgumentException("choose the ball to attach the new ball to");

        int grandparent = m.Lnz.Rows("Add Ball")
            .Where(r => r.Length > 11 && (int)r[0] == baseBall)
            .Select(r => (int)r[11]).FirstOrDefault(8);
        m.Lnz.AppendRow("Add Ball",
            $"{baseBall}, \t{x}, \t{y}, \t{z}, \t{color}, \t{outlineColor}, \t0, \t0, \t0, \t{outline}, \t{size}, \t{grandparent}, \t{group}, \t{texture}");
        // Read before Pose(), while Balls does not yet include the new row.
        int index = m.Balls.Count;
        m.Pose();
        return index;
    }

    /// <summary>Move an added ball.</summary>
    public static void MoveAdded(BreedModel m, Ball b, int x, int y, int z)
    {
        if (!b.Added) return;
        m.Lnz.SetValue("Add Ball", b.Row, 1, x);
        m.Lnz.SetValue("Add Ball", b.Row, 2, y);
        m.Lnz.SetValue("Add Ball", b.Row, 3, z);
        m.Pose();
    }

    /// <summary>Every ball hanging, directly or not, from ball <paramref name="k"/>, highest index first.</summary>
    public static List<int> AttachedTo(BreedModel m, int k)
    {
        // A ball enters "below" at most once and k is never added, so a loop among bases cannot
        // run forever.
        var below = new HashSet<int>();
        var frontier = new Queue<int>();
        frontier.Enqueue(k);
        while (frontier.Count > 0)
        {
            int cur = frontier.Dequeue();
            foreach (var b in m.Balls)
                if (b.Added && b.Base == cur && b.Index != k && below.Add(b.Index))
                    frontier.Enqueue(b.Index);
        }
        // Highest index first, so that removing them one at a time never renumbers a ball still
        // waiting to go: removing an added ball shifts every higher number down by one.
        return below.OrderByDescending(i => i).ToList();
    }

    /// <summary>Delete a ball and, with it, everything hanging from it.</summary>
    public static void RemoveBall(BreedModel m, int k)
    {
        // Children go before k, in the descending order AttachedTo returns.
        foreach (int c in AttachedTo(m, k)) RemoveOne(m, c);
        RemoveOne(m, k);
    }

    /// <summary>Delete a ball — by omitting a stock one or removing an added one — and every reference to it.</summary>
    /// <remarks>Removing an added ball shifts down by one everything that named a number above it, and
    /// removes whatever described the ball itself.</remarks>
    private static void RemoveOne(BreedModel m, int k)
    {
        var b = m.Balls[k];
        if (!b.Added)
        {
            // A stock ball is omitted rather than removed; lines to it go.
            var bands = m.Lnz.Rows("Linez");
            m.Lnz.DeleteRows("Linez", Enumerable.Range(0, bands.Count)
                .Where(i => bands[i].Length >= 2 && ((int)bands[i][0] == k || (int)bands[i][1] == k)));
            // A stock ball keeps its number, so nothing is renumbered. The check avoids a second
            // Omissions row for the same ball.
            if (!b.Omitted) m.Lnz.AppendRow("Omissions", k.ToString());
            m.Pose();
            return;
        }

        var L = m.Lnz;
        // The removed ball's base, renumbered as it will be after the removal. For example,
        // removing 70 whose base is 72 leaves its children hanging from 71.
        int spliceBase = b.Base > k ? b.Base - 1 : b.Base; // the ball a child of this one hangs from

        // 1. added balls: those hanging from it attach to its base instead, and every base above it
        //    moves down by one.
        var adds = L.Rows("Add Ball");
        for (int r = 0; r < adds.Count; r++)
        {
            // The removed ball's own row is deleted at the end, so it is not renumbered.
            if (r == b.Row || adds[r].Length == 0) continue;
            int x = (int)adds[r][0];
            // With k = 70: a base of 70 becomes spliceBase, 75 becomes 74, and 40 stays 40.
            int nx = x == k ? spliceBase : x > k ? x - 1 : x;
            if (nx != x) L.SetValue("Add Ball", r, 0, nx);
        }

        // 2. lines into it go; lines past it name balls one lower.
        var lines = L.Rows("Linez");
        var deadLines = new List<int>();
        for (int r = 0; r < lines.Count; r++)
        {
            if (lines[r].Length < 2) continue;
            // Rows are only collected here; deleting now would shift the row numbers that the
            // SetValue calls below still use.
            if ((int)lines[r][0] == k || (int)lines[r][1] == k) { deadLines.Add(r); continue; }
            // Only the first two columns of a Linez row are ball numbers.
            for (int c = 0; c < 2; c++)
                if ((int)lines[r][c] > k) L.SetValue("Linez", r, c, lines[r][c] - 1);
        }

        // 3. omissions past it.
        var oms = L.Rows("Omissions");
        var deadOms = new List<int>();
        for (int r = 0; r < oms.Count; r++)
        {
            if ((int)oms[r][0] == k) deadOms.Add(r);
            else if ((int)oms[r][0] > k) L.SetValue("Omissions", r, 0, oms[r][0] - 1);
        }

        // 4. everything else that points at a ball by number: rows naming it go, numbers past it
        //    move down by one.
        foreach (var (section, nCols) in new (string, int)[]
        {
            ("Project Ball", 2), ("Move Up", 1), ("Move Foward", 1), ("Move Sideways", 1),
            ("Whiskers", 2), ("Head Balls", 1),
        })
        {
            var rows = L.Rows(section);
            var dead = new List<int>();
            for (int r = 0; r < rows.Count; r++)
                for (int c = 0; c < Math.Min(nCols, rows[r].Length); c++)
                    if ((int)rows[r][c] == k) dead.Add(r);
                    else if ((int)rows[r][c] > k) L.SetValue(section, r, c, rows[r][c] - 1);
            L.DeleteRows(section, dead);
        }

        // Deleted only after every renumbering, so the row indices used above stay valid.
        L.DeleteRows("Linez", deadLines);
        L.DeleteRows("Omissions", deadOms);
        L.DeleteRows("Add Ball", new[] { b.Row });

        m.Pose();
    }

    /// <summary>Bring an omitted stock ball back.</summary>
    public static void RestoreBall(BreedModel m, int k)
    {
        var oms = m.Lnz.Rows("Omissions");
        // Removes every Omissions row naming k, duplicates included.
        m.Lnz.DeleteRows("Omissions", Enumerable.Range(0, oms.Count).Where(i => (int)oms[i][0] == k));
        m.Pose();
    }

    /// <summary>Join two balls, the way the game joins them (a row in "Linez").</summary>
    /// <param name="color">-1 to let the game colour it; otherwise a daub colour index.</param>
    /// <param name="startPct"/><param name="endPct">From 0 to 100.</param>
    public static void Connect(BreedModel m, int a, int b, int color = -1, int startPct = 100, int endPct = 100)
    {
        if (a == b) throw new ArgumentException("pick a different ball to connect to");
        // A line in either direction counts as the same connection.
        if (m.Lines.Any(l => (l.A == a && l.B == b) || (l.A == b && l.B == a)))
            throw new ArgumentException("those balls are already connected");
        // Column 3 is the colour and columns 6 and 7 are the percentages, the same columns SetLine
        // edits.
        m.Lnz.AppendRow("Linez", $"{a}, \t{b}, \t1, \t{color}, \t-1, \t-1, \t{startPct}, \t{endPct}");
        m.Pose();
    }

    public static void Disconnect(BreedModel m, Line l) { m.Lnz.DeleteRows("Linez", new[] { l.Row }); m.Pose(); }

    public static void SetLine(BreedModel m, Line l, int color, int startPct, int endPct)
    {
        m.Lnz.SetValue("Linez", l.Row, 3, color);
        m.Lnz.SetValue("Linez", l.Row, 6, startPct);
        m.Lnz.SetValue("Linez", l.Row, 7, endPct);
        m.Pose();
    }

    public static void SetTexture(BreedModel m, Ball b, int texture)
    {
        // Short rows are padded with 0 up to column 13 before the texture is set; a stock ball's
        // row in "Ballz Info" is found by ball index, not by row.
        if (b.Added) { m.Lnz.EnsureColumns("Add Ball", b.Row, 13, 0); m.Lnz.SetValue("Add Ball", b.Row, 13, texture); }
        else { m.Lnz.EnsureColumns("Ballz Info", b.Index, 7, 0); m.Lnz.SetValue("Ballz Info", b.Index, 7, texture); }
        m.Pose();
    }

    public static void SetColour(BreedModel m, Ball b, int color)
    {
        if (b.Added) m.Lnz.SetValue("Add Ball", b.Row, 4, color);
        else m.Lnz.SetValue("Ballz Info", b.Index, 0, color);
        m.Pose();
    }

    public static void SetSize(BreedModel m, Ball b, int size)
    {
        if (b.Added) m.Lnz.SetValue("Add Ball", b.Row, 10, size);
        else m.Lnz.SetValue("Ballz Info", b.Index, 5, size);
        m.Pose();
    }

    /// <summary>Add a texture to the breed's list if it isn't there; returns its place in it.</summary>
    /// <param name="gamePath">Where the game will look for it, with backslashes and no drive
    /// (<code>\art\textures\foo.bmp</code>).</param>
    public static int AddTexture(BreedModel m, string gamePath, bool single)
    {
        var tl = m.Lnz.TextureList();
        // The path is compared case-insensitively; the same path with a different single flag gets
        // its own entry.
        int i = tl.FindIndex(t => t.Path.Equals(gamePath, StringComparison.OrdinalIgnoreCase) && t.Single == single);
        if (i >= 0) return i;
        m.Lnz.AppendRow("Texture List", gamePath + " " + (single ? "1" : "0"), textRows: true);
        m.Pose();
        // tl was read before the append, so its old count is the new entry's index.
        return tl.Count;
    }

    /// <summary>Convert a picture to a 256-colour Windows bitmap and add it to the breed's art.</summary>
    /// <remarks>The picture is scaled down to at most <paramref name="maxSize"/> pixels on its longer side,
    /// every pixel is mapped to the nearest of palette entries 10 to 245, and the result is written with
    /// the skeleton's full palette into the game's texture folder under a free eight-letter name.</remarks>
    /// <returns>The path to put in the breed's texture list.</returns>
    public static string ImportTexture(string imageFile, Skeleton skel, int maxSize = 128)
    {
        BitmapSource frame = BitmapDecoder.Create(new Uri(Path.GetFullPath(imageFile)),
            BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // Capped at 1 so small pictures are never enlarged; a 512×256 picture with maxSize 128
        // scales by 0.25 to 128×64.
        double scale = Math.Min(1.0, (double)maxSize / Math.Max(frame.PixelWidth, frame.PixelHeight));
        if (scale < 1) frame = new TransformedBitmap(frame, new ScaleTransform(scale, scale));
        // Bgra32 puts each pixel's bytes in the order blue, green, red, alpha.
        frame = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);

        int w = frame.PixelWidth, h = frame.PixelHeight;
        var px = new byte[w * h * 4];
        frame.CopyPixels(px, w * 4, 0);

        string name = new(Path.GetFileNameWithoutExtension(imageFile).ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
        if (name.Length == 0) name = "TEX";
        if (name.Length > 8) name = name.Substring(0, 8);
        string dir = Path.Combine(BreedStore.GameDir, "ART", "TEXTURES");
        string dest = name;
        // The name is trimmed to leave room for the number: ABCDEFGH becomes ABCDEFG2, and at n =
        // 10 it becomes ABCDEF10.
        for (int n = 2; File.Exists(Path.Combine(dir, dest + ".BMP")); n++)
            dest = name.Substring(0, Math.Min(name.Length, 8 - n.ToString().Length)) + n;

        // Each pixel to the nearest palette colour, weighting green, then red, then blue.
        int rowBytes = (w + 3) & ~3;
        // 1078 is the 14-byte file header, plus the 40-byte info header, plus 256 four-byte
        // palette entries.
        var bmp = new byte[1078 + rowBytes * h];
        void I32(int at, int v) => BitConverter.GetBytes(v).CopyTo(bmp, at);
        bmp[0] = (byte)'B'; bmp[1] = (byte)'M'; I32(2, bmp.Length); I32(10, 1078);
        // A positive height makes the rows bottom-up.
        I32(14, 40); I32(18, w); I32(22, h);
        bmp[26] = 1; bmp[28] = 8; I32(34, rowBytes * h); I32(46, 256);
        for (int i = 0; i < 256; i++)
        {
            var c = skel.Palette[i];
            bmp[54 + i * 4] = c.B; bmp[55 + i * 4] = c.G; bmp[56 + i * 4] = c.R;
        }
        var cache = new Dictionary<int, byte>();
        for (int r = 0; r < h; r++)
            for (int c = 0; c < w; c++)
            {
                int o = (r * w + c) * 4;
                // The key is blue, green, red. Alpha is left out, so a transparent pixel maps by
                // its colour alone.
                int key = px[o] << 16 | px[o + 1] << 8 | px[o + 2];
                if (!cache.TryGetValue(key, out byte index))
                {
                    int best = int.MaxValue;
                    // Only entries 10 to 245 are candidates, although all 256 are written to the
                    // file. The strict < below keeps the lowest index on a tie.
                    for (int i = 10; i < 246; i++)
                    {
                        var p = skel.Palette[i];
                        int dr = p.R - px[o + 2], dg = p.G - px[o + 1], db = p.B - px[o];
                        int d = dr * dr * 3 + dg * dg * 4 + db * db * 2;
                        if (d < best) { best = d; index = (byte)i; }
                    }
                    cache[key] = index;
                }
                // The bitmap's bottom row is written out first.
                bmp[1078 + (h - 1 - r) * rowBytes + c] = index;
            }

        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, dest + ".BMP"), bmp);
        // Lower case with backslashes, the form AddTexture expects.
        return "\\art\\textures\\" + dest.ToLowerInvariant() + ".bmp";
    }
}
