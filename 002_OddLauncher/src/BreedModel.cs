using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OddLauncher;

/// <summary>
/// The selected breed as a model: the skeleton's balls, adjusted by the breed's LNZ,
/// joined by Linez lines.
/// </summary>
public sealed class BreedModel
{
    public string Path, Code, BreedName;
    public Lnz Lnz;
    public Skeleton Skel;
    public int ShowGroup;          // which [Add Ball] group is on display (0 = none)
    public double[] ViewCentre;
    public byte[] FileData;
    public Dictionary<(string, string), (int Off, int Len)> Resources;
    public List<Ball> Balls = new();
    public List<Line> Lines = new();
    public double PetScale = 1, BallScale = 1;   // [Default Scales]: pet scale and ball scale
    public List<Tex> Textures = new();

    /// <summary>
    /// The ball groups of the last [Add Ball] section: group number to label, the label
    /// being the latest comment line before the group's first row (e.g. "; Group 1  Panda").
    /// </summary>
    public SortedDictionary<int, string> GroupLabels()
    {
        var groups = new SortedDictionary<int, string>();
        var rows = Lnz.Sections.LastOrDefault(s => s.Name.Equals("Add Ball", StringComparison.OrdinalIgnoreCase)).Lines;
        // With no [Add Ball] section there are no groups.
        if (rows == null)
            return groups;
        string pending = null;
        foreach (var raw in rows)
        {
            var line = raw.Trim();
            if (line.StartsWith(";"))
            {
                var c = line.TrimStart(';').Trim();
                // Comments starting "base" or "first ball" never become labels. pending is never
                // reset, so a group with no comment of its own takes the last label seen.
                if (c.Length > 0 && !c.StartsWith("base", StringComparison.OrdinalIgnoreCase)
                    && !c.StartsWith("first ball", StringComparison.OrdinalIgnoreCase))
                    pending = c;
                continue;
            }
            // Text after ';' is ignored. A row counts only with at least 13 integers, and the 13th
            // is its group.
            var nums = Regex.Matches(line.Split(';')[0], @"-?\d+");
            if (nums.Count < 13)
                continue;
            var group = int.Parse(nums[12].Value);
            // Group 0 means "no group". The first row of a group fixes its label, and "group N" is
            // used when no comment came before it.
            if (group != 0 && !groups.ContainsKey(group))
                groups[group] = pending ?? "group " + group;
        }
        return groups;
    }

    /// <summary>
    /// Reads the whole file once; textures later read BMP resources out of the same bytes.
    /// </summary>
    public static BreedModel Load(string oddPath, Skeleton skel)
    {
        var data = File.ReadAllBytes(oddPath);
        var resources = NeFile.Resources(data);
        var m = new BreedModel
        {
            Path = oddPath, Skel = skel, BreedName = NeFile.BreedName(oddPath), FileData = data, Resources = resources,
            Code = resources.Keys.Where(k => k.Type == "TAG").Select(k => k.Id).FirstOrDefault()
        };
        // The LNZ resource must carry the same id as the first TAG resource.
        if (m.Code == null || !resources.TryGetValue(("LNZ", m.Code), out var rng))
            throw new InvalidDataException("this file has no breed definition (LNZ) matching its tag");
        // The resource is decoded as Latin-1 with trailing NUL padding dropped.
        m.Lnz = Lnz.Parse(Encoding.Latin1.GetString(data, rng.Off, rng.Len).TrimEnd('\0'));
        m.Pose();
        return m;
    }

    /// <summary>Pose the skeleton's first frame and lay down balls and lines.</summary>
    public void Pose()
    {
        // Pose rebuilds everything, so it can run again after ShowGroup or the LNZ changes.
        Balls.Clear();
        Lines.Clear();
        var lnz = Lnz;
        var skel = Skel;

        // [Default Scales] - pet scale and ball scale, both relative to 256.
        // Coordinates are multiplied by the pet scale, diameters by the ball scale.
        var scales = lnz.Rows("Default Scales");
        // Example: a pet scale of 192 gives 0.75, and a missing row means 1.
        PetScale = (scales.Count > 0 ? scales[0][0] : 256) / 256.0;
        BallScale = (scales.Count > 1 ? scales[1][0] : 256) / 256.0;

        // base balls - position and size from the skeleton's first frame, colours and
        // styles from Ballz Info row i.
        var info = lnz.Rows("Ballz Info");
        var names = lnz.Names("Ballz Info");
        // Ball i is skeleton ball i, so LNZ ball numbers index straight into Balls.
        for (int i = 0; i < skel.NumBalls; i++)
        {
            var b = new Ball
            {
                Index = i, Name = i < names.Length ? names[i].TrimEnd(',') : "ball " + i,
                X = skel.Frame0[i][0], Y = skel.Frame0[i][1], Z = skel.Frame0[i][2], Size = skel.Sizes[i]
            };
            if (i < info.Count)
            {
                var r = info[i];
                b.Color = (int)r[0];
                if (r.Length > 1)
                    b.OutlineColor = (int)r[1];
                // Column 5 is added to the skeleton diameter here. The Eyes step below reads the
                // same column as a percentage.
                if (r.Length > 5)
                    b.Size += r[5];
                if (r.Length > 3)
                    b.Fuzz = (int)r[3];
                if (r.Length > 4)
                    b.Outline = (int)r[4];
                if (r.Length > 7)
                    b.Texture = (int)r[7];
            }
            Balls.Add(b);
        }

        // Eyes: row 0 = the eye balls, row 1 = the balls sized after them. Each ball of
        // row 1 gets its eye's size times the percentage in its own Ballz Info column 5
        // (50 when missing, clamped to 5-100).
        var eyes = lnz.Rows("Eyes");
        // Only the first two columns are used, for the left and right eye pair.
        if (eyes.Count >= 2 && eyes[0].Length >= 2 && eyes[1].Length >= 2)
            for (int i = 0; i < 2; i++)
            {
                int eye = (int)eyes[0][i], fake = (int)eyes[1][i];
                // The sized ball must also have a Ballz Info row, because its percentage comes
                // from there.
                if (eye >= 0 && fake >= 0 && eye < Balls.Count && fake < Balls.Count && fake < info.Count)
                {
                    double factor = info[fake].Length > 5 ? info[fake][5] : 50;
                    // This replaces the size set above. Example: eye size 20 with 50 gives 10, and
                    // 150 is clamped to 100, giving 20.
                    Balls[fake].Size = Balls[eye].Size * Math.Clamp(factor, 5, 100) / 100.0;
                }
            }

        // [Omissions] - balls left out of this pose
        foreach (var r in lnz.Rows("Omissions"))
            if ((int)r[0] < Balls.Count)
                Balls[(int)r[0]].Omitted = true;

        // [Head Balls] scaled by [Head Enlargement] %, pivoting on the first [Key Balls] ball (24 by default)
        var head = new HashSet<int>(lnz.Rows("Head Balls").Select(r => (int)r[0]));
        // The default of 100 gives 1, which skips the whole step.
        var enlarge = lnz.Value("Head Enlargement", 0, 100) / 100.0;
        var key = lnz.Rows("Key Balls");
        // Example: 150 gives 1.5, so a head ball 10 units from the pivot ends up 15 away. The
        // pivot keeps its place but its size is scaled too.
        int pivot = key.Count > 0 ? (int)key[0][0] : 24;
        if (enlarge != 1 && pivot >= 0 && pivot < Balls.Count)
        {
            var p = Balls[pivot];
            foreach (int h in head)
                if (h < Balls.Count && h != pivot)
                {
                    var b = Balls[h];
                    b.X = p.X + (b.X - p.X) * enlarge;
                    b.Y = p.Y + (b.Y - p.Y) * enlarge;
                    b.Z = p.Z + (b.Z - p.Z) * enlarge;
                    b.Size *= enlarge;
                }
            p.Size *= enlarge;
        }

        // [Project Ball] - the second ball is moved along the line from the first one,
        // by the given percentage of its distance.
        foreach (var row in lnz.Rows("Project Ball"))
        {
            if (row.Length >= 3)
            {
                var map = (int)row[0];
                var project = (int)row[1];
                if (map < Balls.Count && project < Balls.Count)
                {
                    var mapBall = Balls[map];
                    var projectBall = Balls[project];
                    // Example: 150 puts the ball 1.5 times as far from the first ball, and 100
                    // leaves it in place. This runs after head enlargement and sees earlier rows'
                    // moves.
                    double factor = row[2] / 100.0;
                    projectBall.X = mapBall.X + (projectBall.X - mapBall.X) * factor;
                    projectBall.Y = mapBall.Y + (projectBall.Y - mapBall.Y) * factor;
                    projectBall.Z = mapBall.Z + (projectBall.Z - mapBall.Z) * factor;
                }
            }
        }

        // [Move Up] / [Move Foward] / [Move Sideways] - ball and offset pairs
        // (up = -Y, forward = -Z, sideways = +X).
        foreach (var row in lnz.Rows("Move Up"))
            if (row.Length > 1 && (int)row[0] < Balls.Count)
                Balls[(int)row[0]].Y -= row[1];
        foreach (var row in lnz.Rows("Move Foward"))
            if (row.Length > 1 && (int)row[0] < Balls.Count)
                Balls[(int)row[0]].Z -= row[1];
        foreach (var row in lnz.Rows("Move Sideways"))
            if (row.Length > 1 && (int)row[0] < Balls.Count)
                Balls[(int)row[0]].X += row[1];

        // pet scale and ball scale act on the coordinates after all balls are positioned
        foreach (var b in Balls)
        {
            // The offsets applied above are scaled too. Example: at pet scale 0.5, X 40 becomes
            // 20.
            b.X *= PetScale; b.Y *= PetScale; b.Z *= PetScale;
            b.Size *= BallScale;
        }

        var adds = lnz.Rows("Add Ball");
        // Added balls go in after scaling, so their offsets are scaled here. A row may use an
        // earlier added ball as its base, because Balls grows as the rows are read.
        for (int i = 0; i < adds.Count; i++)
        {
            var arow = adds[i];
            if (arow.Length < 11)
                continue;
            var @base = (int)arow[0];
            if (@base < 0 || @base >= Balls.Count)
                continue;                 // skip rows whose base ball doesn't exist
            var b0 = Balls[@base];
            // ShowGroup 0 hides every grouped ball, and ungrouped added balls always show.
            var group = arow.Length > 12 ? (int)arow[12] : 0;
            Balls.Add(new Ball
            {
                Index = Balls.Count, Name = "added " + (Balls.Count - skel.NumBalls + 1), Added = true, Base = @base,
                X = b0.X + arow[1] * PetScale, Y = b0.Y + arow[2] * PetScale, Z = b0.Z + arow[3] * PetScale,
                Color = (int)arow[4], OutlineColor = (int)arow[5], Fuzz = (int)arow[7], Outline = (int)arow[9],
                Size = arow[10] * BallScale, Group = group, Hidden = group != 0 && group != ShowGroup,
                Texture = arow.Length > 13 ? (int)arow[13] : -1,
                Row = i                   // the row's position in the section
            });
        }

        // Textures are reloaded on every Pose.
        Textures = LoadTextures();

        // balls with a palette-preserving texture take its average colour
        foreach (var b in Balls)
            if (b.Texture >= 0 && b.Texture < Textures.Count && Textures[b.Texture] is { Single: false } t)
                b.TexColor = t.Avg;

        // Linez - endpoint balls, then colour (-1 = none given), left/right colours and
        // start/end widths in percent; missing widths default to [Default Linez Thickness].
        double lineW = lnz.Value("Default Linez Thickness", 0, 100);
        var rows = lnz.Rows("Linez");
        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            if (row.Length < 2)
                continue;
            var a = (int)row[0];
            var b = (int)row[1];
            // Lines may join added balls, since those are already in Balls.
            if (a < 0 || b < 0 || a >= Balls.Count || b >= Balls.Count)
                continue;                 // skip lines whose balls don't exist
            Lines.Add(new Line
            {
                Row = i, A = a, B = b,
                Color = row.Length > 3 ? (int)row[3] : -1,
                LColor = row.Length > 4 ? (int)row[4] : -1,
                RColor = row.Length > 5 ? (int)row[5] : -1,
                StartPct = row.Length > 6 ? row[6] : lineW,
                EndPct = row.Length > 7 ? row[7] : lineW
            });
        }
    }

    /// <summary>
    /// One texture of the breed: an 8-bit bitmap with its average colour. Single-colour textures are
    /// drawn tinted, keeping each texel's brightness relative to the average.
    /// </summary>
    public sealed class Tex
    {
        public bool Single;            // flag 1: tinted in the ball's colour; otherwise the palette is kept
        public Color Avg;
        public int W, H;
        public byte[] Rgb;             // top row first

        public BitmapSource Image(Color tint)
        {
            // Tinted images are cached per tint RGB. Palette-kept images don't depend on the tint,
            // so they share the key -1.
            int key = Single ? tint.R << 16 | tint.G << 8 | tint.B : -1;
            if (cache.TryGetValue(key, out var got))
                return got;
            var px = new byte[W * H * 4];
            double bright = Math.Max(1, (Avg.R + Avg.G + Avg.B) / 3.0);   // at least 1, so a black texture doesn't divide by zero
            for (int i = 0; i < W * H; i++)
            {
                byte r = Rgb[i * 3], g = Rgb[i * 3 + 1], b = Rgb[i * 3 + 2];
                if (Single)
                {
                    // Example: average brightness 100 and texel brightness 150 give 1.5, so tint R
                    // 200 becomes 300 and is clamped to 255.
                    double f = (r + g + b) / 3.0 / bright;
                    r = (byte)Math.Clamp(tint.R * f, 0, 255);
                    g = (byte)Math.Clamp(tint.G * f, 0, 255);
                    b = (byte)Math.Clamp(tint.B * f, 0, 255);
                }
                // Bgra32 byte order. Every pixel is opaque.
                px[i * 4] = b; px[i * 4 + 1] = g; px[i * 4 + 2] = r; px[i * 4 + 3] = 255;
            }
            var img = BitmapSource.Create(W, H, 96, 96, PixelFormats.Bgra32, null, px, W * 4);
            // Frozen so the cached image can't change and can be shared between threads.
            img.Freeze();
            cache[key] = img;
            return img;
        }

        private readonly Dictionary<int, BitmapSource> cache = new();
    }

    /// <summary>
    /// [Texture List]: one line per texture, the bitmap's file name plus a flag. The bitmap is taken
    /// from the breed file's own BMP resources or else from the game folder; unreadable entries stay null.
    /// </summary>
    private List<Tex> LoadTextures()
    {
        var textures = new List<Tex>();
        var rows = Lnz.Sections.LastOrDefault(s => s.Name.Equals("Texture List", StringComparison.OrdinalIgnoreCase)).Lines;
        if (rows == null)
            return textures;
        foreach (var raw in rows)
        {
            var line = raw.Trim();
            // Blank and comment lines take no slot. Every other line adds exactly one entry, null
            // when unreadable, so texture numbers follow line order.
            if (line.Length == 0 || line.StartsWith(";"))
                continue;
            var f = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            Tex tex = null;
            try
            {
                // Upper-cased to match the upper-cased resource ids.
                var bmpName = System.IO.Path.GetFileNameWithoutExtension(f[0]).ToUpperInvariant();
                byte[] bytes = null;
                int off = 0;
                if (Resources != null && Resources.TryGetValue(("BMP", bmpName), out var res))
                {
                    bytes = FileData;
                    off = res.Off;
                }
                else
                {
                    // The leading backslash is stripped because Path.Combine would otherwise treat
                    // the name as rooted and drop GameDir.
                    var path = System.IO.Path.Combine(BreedStore.GameDir, f[0].TrimStart('\\'));
                    if (File.Exists(path))
                        bytes = File.ReadAllBytes(path);
                }
                if (bytes != null)
                    tex = DecodeBmp(bytes, off);
                if (tex != null)
                    tex.Single = f.Length > 1 && f[1] == "1";
            }
            catch { tex = null; }
            textures.Add(tex);
        }
        return textures;
    }

    private static Tex DecodeBmp(byte[] d, int o)
    {
        if (d[o] != 'B' || d[o + 1] != 'M')
            return null;
        // Standard BMP header fields: pixel data offset, info header size, width, height, and at
        // 28 the bit count.
        int pix = BitConverter.ToInt32(d, o + 10), hdr = BitConverter.ToInt32(d, o + 14);
        int w = BitConverter.ToInt32(d, o + 18), h = BitConverter.ToInt32(d, o + 22);
        // A negative height means the rows are stored top-down.
        int rows = Math.Abs(h);
        if (BitConverter.ToUInt16(d, o + 28) != 8 || w <= 0 || rows <= 0 || w > 1024 || rows > 1024)
            return null;
        // The palette follows the info header, with 4 bytes per entry in B, G, R, unused order.
        int pal = o + 14 + hdr;
        // Rows are padded to 4 bytes. Example: width 5 gives a stride of 8.
        int stride = (w + 3) & ~3;
        long ar = 0, ag = 0, ab = 0;
        var rgb = new byte[w * rows * 3];
        for (int y = 0; y < rows; y++)
        {
            // Bottom-up files are flipped so Rgb always starts with the top row.
            int row = h > 0 ? rows - 1 - y : y;
            for (int x = 0; x < w; x++)
            {
                int c = d[o + pix + row * stride + x] * 4 + pal;
                int k = (y * w + x) * 3;
                rgb[k] = d[c + 2]; rgb[k + 1] = d[c + 1]; rgb[k + 2] = d[c];
                ar += d[c + 2]; ag += d[c + 1]; ab += d[c];
            }
        }
        // The checks above make n at least 1. The average is truncated.
        long n = (long)w * rows;
        return new Tex { W = w, H = rows, Rgb = rgb, Avg = Color.FromRgb((byte)(ar / n), (byte)(ag / n), (byte)(ab / n)) };
    }
}
