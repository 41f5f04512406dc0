using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace OddLauncher;

/// <summary>
/// Copies one Oddball's tricks onto another's:
///  - the trick actions of its script, and every action they reach,
///  - the sounds those actions play (appended to the target's sound list,
///    with their WAVs where the donor carries them),
///  - the reaction rows that belong to a trick,
///  - its prop balls from the Add Ball section, with their lines and textures.
/// Everything else is left as the target had it.
/// </summary>
public static class Tricks
{
    // Ball numbers from 67 on are the balls an Add Ball section creates, in
    // the order of its rows.
    private const int FirstAdded = 67;

    // ---- reading the .odd ----------------------------------------------
    static string Text(byte[] d, (int, int) r) =>
        Encoding.Latin1.GetString(d, r.Item1, r.Item2).TrimEnd('\0').Replace("\r\n", "\n");

    static string? OdxOf(string odd) =>
        Directory.GetFiles(Path.GetDirectoryName(odd)!, Path.GetFileNameWithoutExtension(odd) + ".odx").FirstOrDefault();

    /// <summary>
    /// The breed code is the name of the first TAG resource. A file with none throws.
    /// </summary>
    static string CodeOf(Dictionary<(string, string), (int, int)> res) => res.Keys.First(k => k.Item1 == "TAG").Item2;

    static List<int> Nums(string line)
    {
        // Text after ';' or "//" is comment. For example, "12, -1, 5 ; x" gives [12, -1, 5].
        string s = line.Split(';')[0];
        int c = s.IndexOf("//");
        if (c >= 0) s = s.Substring(0, c);
        return Regex.Matches(s, @"-?\d+").Select(m => int.Parse(m.Value)).ToList();
    }

    static bool IsRow(string l) => Regex.IsMatch(l, @"^\s*-?\d");

    /// <summary>
    /// Entry 0 holds the lines before any header. Each named section's Lines[0] is its header line,
    /// which is why readers skip 1 and writers re-emit it.
    /// </summary>
    static List<Section> Sections(string text)
    {
        var list = new List<Section> { new Section() };
        foreach (string line in text.Split('\n'))
        {
            var m = Regex.Match(line, @"^\[(.+)\]\s*$");
            if (m.Success) list.Add(new Section { Name = m.Groups[1].Value, Lines = { line } });
            else list[^1].Lines.Add(line);
        }
        return list;
    }

    static Section? Find(List<Section> s, string name) =>
        s.FirstOrDefault(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));

    static List<List<int>> RowsOf(Section? s) =>
        s != null ? s.Lines.Skip(1).Where(IsRow).Select(Nums).ToList() : new List<List<int>>();

    /// The action slots that hold the tricks: 962-982 and 984-1003.
    private static readonly int[] Block = Enumerable.Range(962, 21).Concat(Enumerable.Range(984, 20)).ToArray();

    /// 250, and 282-301 — the reactions that mark a table row as a trick's.
    private static readonly HashSet<int> BreedReactions = new(new[] { 250 }.Concat(Enumerable.Range(282, 20)));

    /// Where a donor prop ball attached to a body part the target omits is
    /// moved, one step at a time; a part with no way out ends on ball 24.
    private static readonly Dictionary<int, int> Fallback = new()
    {
        [9] = 8, [8] = 24, [11] = 10, [10] = 24,
        [48] = 47, [47] = 46, [46] = 45, [45] = 44, [44] = 43, [43] = 3,
        [41] = 0, [42] = 1, [4] = 6, [5] = 6,
        [7] = 24, [29] = 24, [30] = 24, [31] = 24,
        [55] = 24, [56] = 55, [63] = 24, [64] = 24, [65] = 24, [66] = 24,
    };

    /// What to overlay, computed without writing anything.
    public sealed class Plan
    {
        public byte[]? Scp;                       // the target's script with the donor's tricks
        public List<string>? SoundList;           // the .odd's sound list, null where it has none
        public List<string>? SoundListX;          // the .odx's sound list, null where it has none
        public bool SoundsChanged;                // donor sounds were added to the lists
        public List<(string, byte[])> Wavs = new();
        public Dictionary<int, int[]> Rows = new();   // reaction rows by event
        public string? Lnz;                       // the target's .lnz with the donor's props merged in
        public string? Donor, DonorTitle;
        public List<string> Report = new();
    }

    sealed class Section
    {
        public string? Name;
        public List<string> Lines = new();
    }

    /// <summary>
    /// What to overlay from `donorOdd` onto `targetOdd` — computed, nothing
    /// written. Each side's .odx, where there is one, is read for sounds and
    /// reactions beside its .odd.
    /// </summary>
    public static Plan Make(string targetOdd, string targetLnz, string donorOdd, string donorTitle)
    {
        List<string>? List(byte[]? data, Dictionary<(string, string), (int, int)>? res, string code)
        {
            if (data is null || !res!.TryGetValue(("TXT", code + "_SND"), out var at)) return null;
            var lines = Text(data, at).Split('\n').Select(s => s.TrimEnd()).ToList();
            while (lines.Count > 1 && lines[^1].Trim().Length == 0) lines.RemoveAt(lines.Count - 1);
            return lines;
        }
        var p = new Plan { Donor = donorOdd, DonorTitle = donorTitle };
        var tb = File.ReadAllBytes(targetOdd);
        var tr = NeFile.Resources(tb);
        string tc = CodeOf(tr);
        var fb = File.ReadAllBytes(donorOdd);
        var fr = NeFile.Resources(fb);
        string fc = CodeOf(fr);
        string? tx = OdxOf(targetOdd), fx = OdxOf(donorOdd);
        var txb = tx != null ? File.ReadAllBytes(tx) : null;
        var fxb = fx != null ? File.ReadAllBytes(fx) : null;
        var trx = txb != null ? NeFile.Resources(txb) : null;
        var frx = fxb != null ? NeFile.Resources(fxb) : null;
        p.SoundList = List(tb, tr, tc);
        p.SoundListX = List(txb, trx, tc);
        if (p.SoundList is null && p.SoundListX is null)
            throw new InvalidDataException("no sound list in " + Path.GetFileName(targetOdd));
        var dsnd = List(fb, fr, fc);
        // Each donor list falls back to the other, so names and lines index the same sounds when
        // only one exists.
        var dsndX = List(fxb, frx, fc) ?? dsnd;
        dsnd ??= dsndX;
        // The .odx list takes precedence. Names compare trimmed and upper-cased, and index i is
        // target sound number i.
        var tfull = (p.SoundListX ?? p.SoundList)!.Skip(1).Select(s => s.Trim().ToUpperInvariant()).ToList();
        var dnames = dsndX!.Skip(1).Select(s => s.Trim().ToUpperInvariant()).ToList();
        Dictionary<int, int[]> Table(byte[]? data, Dictionary<(string, string), (int, int)>? res, string type, string code)
        {
            var rows = new Dictionary<int, int[]>();
            if (data is null || !res!.TryGetValue((type, code), out var rs)) return rows;
            foreach (string line in Text(data, rs).Split('\n'))
            {
                var nums = Nums(line);
                // A row is the event number followed by 10 values. Columns 1, 4 and 7 of those
                // values are reactions. A repeated event keeps its last row.
                if (nums.Count == 11 && IsRow(line)) rows[nums[0]] = nums.Skip(1).ToArray();
            }
            return rows;
        }
        // A row is a trick's when one of its three reactions is a breed reaction.
        bool Special(int[]? v) => v is not null &&
            (BreedReactions.Contains(v[1]) || BreedReactions.Contains(v[4]) || BreedReactions.Contains(v[7]));
        var added = new List<string>();
        // Maps a donor sound number to the target's. A sound with the same name is reused.
        // Otherwise the name is appended to both lists and gets the next number. Numbers outside
        // the donor list pass through unchanged.
        int Sound(int u)
        {
            if (u < 0 || u >= dnames.Count) return u;
            int i = tfull.IndexOf(dnames[u]);
            if (i >= 0) return i;
            tfull.Add(dnames[u]); added.Add(dnames[u]);
            var line = u + 1 < dsnd!.Count ? dsnd[1 + u].Trim() : dsndX[1 + u].Trim();
            p.SoundList?.Add(line); p.SoundListX?.Add(dsndX[1 + u].Trim());
            return tfull.Count - 1;
        }
        var scp = tr[("SCP", tc)];
        var (script, targetActions) = Scp.Read(tb.AsSpan(scp.Off, scp.Len).ToArray());
        var fres = fr[("SCP", fc)];
        var donorActions = Scp.Read(fb.AsSpan(fres.Off, fres.Len).ToArray()).Actions;
        // Everything the donor's tricks reach through an action operand, and
        // which the target doesn't already have the same, goes with them.
        var block = new HashSet<int>(Block);
        var stack = new Stack<int>(Block);
        var reach = new List<int>();
        while (stack.Count > 0)
        {
            int k = stack.Pop();
            foreach (var s in donorActions[k].Scripts)
                foreach (var (kind, at) in Scp.Operands(s))
                    if (kind == 'a' && s[at] < donorActions.Count && !block.Contains(s[at])
                        && !Scp.Same(targetActions[s[at]], donorActions[s[at]]))
                    { block.Add(s[at]); stack.Push(s[at]); reach.Add(s[at]); }
        }
        foreach (int i in block)
        {
            var a = donorActions[i];
            var n = new Scp.Action { Count = a.Count, From = a.From, To = a.To, Type = a.Type, X = a.X, Flag = a.Flag };
            foreach (var s in a.Scripts)
            {
                // The script is cloned so that remapping sound operands ('d') leaves the donor's
                // actions as read.
                var t = (ushort[])s.Clone();
                foreach (var (kind, at) in Scp.Operands(t))
                    if (kind == 'd') t[at] = (ushort)Sound(t[at]);
                n.Scripts.Add(t);
            }
            targetActions[i] = n;
        }
        p.Scp = Scp.Write(script, targetActions);
        p.Report.Add($"{block.Count} trick actions" + (reach.Count > 0 ? $" (including {reach.Count} they use)" : ""));
        p.SoundsChanged = added.Count > 0;
        foreach (string u in added)
        {
            string key = Path.GetFileNameWithoutExtension(u.Replace('\\', '/')).ToUpperInvariant();
            if (fr.TryGetValue(("WAV", key), out var w)) p.Wavs.Add((key, fb.AsSpan(w.Off, w.Len).ToArray()));
            else if (frx != null && frx.TryGetValue(("WAV", key), out w)) p.Wavs.Add((key, fxb!.AsSpan(w.Off, w.Len).ToArray()));
        }
        if (added.Count > 0) p.Report.Add($"{added.Count} sounds");
        p.Lnz = Props(targetLnz, Text(fb, fr[("LNZ", fc)]), p.Report);
        // The .odx RDB is preferred. The .odd SDB is read only when that yields no rows.
        var tsdb = Table(txb, trx, "RDB", tc);
        if (tsdb.Count == 0) tsdb = Table(tb, tr, "SDB", tc);
        var dsdb = Table(fxb, frx, "RDB", fc);
        if (dsdb.Count == 0) dsdb = Table(fb, fr, "SDB", fc);
        foreach (int ev in tsdb.Keys.Union(dsdb.Keys).OrderBy(e => e))
        {
            tsdb.TryGetValue(ev, out var tv);
            dsdb.TryGetValue(ev, out var dv);
            // Only rows that are a trick's on either side change. The donor's row wins whole. A
            // target trick row the donor lacks keeps its other reactions, and each trick reaction
            // is cleared to -1 with 0 in the column after it.
            if (Special(tv) || Special(dv))
            {
                if (dv is not null) { p.Rows[ev] = dv; continue; }
                var nv = (int[])tv!.Clone();
                foreach (int c in new[] { 1, 4, 7 })
                    if (BreedReactions.Contains(nv[c])) { nv[c] = -1; nv[c + 1] = 0; }
                p.Rows[ev] = nv;
            }
        }
        p.Report.Add($"{p.Rows.Count} reactions");
        return p;
    }

    /// The target's .lnz with its own body balls kept and the donor's prop
    /// balls (type 15 and up) added after them, renumbered, together with
    /// their lines and the textures they use.
    static string Props(string targetText, string donorText, List<string> report)
    {
        static string Row(List<int> v) => string.Join(",\t", v);
        var ts = Sections(targetText.Replace("\r\n", "\n"));
        var ds = Sections(donorText);
        var tadd = Find(ts, "Add Ball");
        var dadd = Find(ds, "Add Ball");
        var tv = RowsOf(tadd);
        var dv = RowsOf(dadd);
        // Column 12 is the ball type. Only target body balls (type below 15) are kept, and rows of
        // 12 numbers or fewer are dropped.
        var keep = Enumerable.Range(0, tv.Count).Where(i => tv[i].Count > 12 && tv[i][12] < 15).ToList();
        // A kept added ball whose base (column 0) is an added ball that was dropped is dropped
        // too. This repeats until nothing changes, because one removal can orphan a chain of
        // others.
        bool changed = true;
        while (changed)
        {
            changed = false;
            var kept = new HashSet<int>(keep);
            foreach (int r in keep.ToList())
                if (tv[r][0] >= FirstAdded && !kept.Contains(tv[r][0] - FirstAdded)) { keep.Remove(r); changed = true; }
        }
        // Old added-ball number to new one, packed in keep order. For example, keeping rows 0, 1
        // and 3 turns ball 70 into 69.
        var tmap = keep.Select((old, k) => (old, k)).ToDictionary(x => FirstAdded + x.old, x => FirstAdded + x.k);
        var take = Enumerable.Range(0, dv.Count).Where(j => dv[j].Count > 12 && !(dv[j][12] < 15)).ToList();
        // A prop whose base is a donor added ball that isn't taken is left out, and so, in turn, is
        // every prop hanging from it, before any prop gets its new number.
        changed = true;
        while (changed)
        {
            changed = false;
            var taken = new HashSet<int>(take);
            foreach (int j in take.ToList())
                if (dv[j][0] >= FirstAdded && !taken.Contains(dv[j][0] - FirstAdded)) { take.Remove(j); changed = true; }
        }
        // Donor props are numbered after the kept target balls. For example, with 5 kept balls and
        // donor rows 2 and 4 taken, ball 69 becomes 72 and ball 71 becomes 73.
        var dmap = take.Select((old, k) => (old, k)).ToDictionary(x => FirstAdded + x.old, x => FirstAdded + keep.Count + x.k);
        var omitted = RowsOf(Find(ts, "Omissions")).Where(v => v.Count > 0).Select(v => v[0]).ToHashSet();
        List<string[]> Tex(List<Section> s) =>
            Find(s, "Texture List")?.Lines.Skip(1)
                .Where(l => l.Trim().Length > 0 && !l.Trim().StartsWith(";") && !l.Trim().StartsWith("//"))
                .Select(l => l.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
                .Where(t => t.Length >= 2).ToList() ?? new List<string[]>();
        var ttex = Tex(ts);
        var dtex = Tex(ds);
        var newtex = new List<string[]>();
        // Reuses a target or already-added texture with the same name (case-insensitive) and the
        // same second field. Otherwise it appends the texture after all of them. Out-of-range
        // indices pass through.
        int TexIndex(int n)
        {
            if (n < 0 || n >= dtex.Count) return n;
            int i = ttex.Concat(newtex).ToList()
                .FindIndex(t => t[0].Equals(dtex[n][0], StringComparison.OrdinalIgnoreCase) && t[1] == dtex[n][1]);
            if (i >= 0) return i;
            newtex.Add(dtex[n]);
            return ttex.Count + newtex.Count - 1;
        }
        var rows = keep.Select(i =>
        {
            var r = tv[i].ToList();
            r[0] = tmap.GetValueOrDefault(r[0], r[0]);
            return r;
        }).ToList();
        int moved = 0;
        foreach (int s in take)
        {
            var w = dv[s].ToList();
            if (w[0] >= FirstAdded)
            {
                // A prop based on a donor added ball that isn't taken (a donor body ball) has
                // nothing to hang on, so the prop is left out.
                if (!dmap.TryGetValue(w[0], out var y)) continue;
                w[0] = y;
            }
            else if (omitted.Contains(w[0]))
            {
                int z = w[0];
                while (omitted.Contains(z) && Fallback.TryGetValue(z, out var next)) z = next;
                if (omitted.Contains(z)) z = 24;
                w[0] = z;
                moved++;
            }
            // Column 13 is the texture index.
            if (w.Count > 13) w[13] = TexIndex(w[13]);
            rows.Add(w);
        }
        // Ball numbers of the target rows that were not kept. Any target line touching one of them
        // goes.
        var dropped = Enumerable.Range(0, tv.Count).Where(i => !keep.Contains(i)).Select(i => FirstAdded + i).ToHashSet();
        var linez = new List<List<int>>();
        foreach (var l in RowsOf(Find(ts, "Linez")))
            if (l.Count >= 2 && !dropped.Contains(l[0]) && !dropped.Contains(l[1]))
            {
                var nl = l.ToList();
                nl[0] = tmap.GetValueOrDefault(nl[0], nl[0]);
                nl[1] = tmap.GetValueOrDefault(nl[1], nl[1]);
                linez.Add(nl);
            }
        foreach (var l in RowsOf(Find(ds, "Linez")))
        {
            if (l.Count < 2) continue;
            int from = l[0], to = l[1];
            // A donor line comes across only when at least one end is a taken prop and the other
            // end is a taken prop or a body ball below FirstAdded.
            bool ok = (dmap.ContainsKey(from) || dmap.ContainsKey(to))
                && (dmap.ContainsKey(from) || from < FirstAdded)
                && (dmap.ContainsKey(to) || to < FirstAdded);
            if (ok)
            {
                var nl = l.ToList();
                nl[0] = dmap.GetValueOrDefault(from, from);
                nl[1] = dmap.GetValueOrDefault(to, to);
                linez.Add(nl);
            }
        }
        var outp = new List<string>();
        foreach (var sec in ts)
        {
            switch (sec.Name?.ToLowerInvariant())
            {
                case "add ball":
                {
                    outp.Add(sec.Lines[0]);
                    int r = 0;
                    var keepSet = keep.ToHashSet();
                    // This must skip exactly the donor rows that the loop above skipped, because
                    // Copy takes rows in order through rows[r++]. Kept target rows come first,
                    // then taken donor rows, so any mismatch shifts every later ball.
                    var takeSet = take.Where(j => dv[j][0] < FirstAdded || dmap.ContainsKey(dv[j][0])).ToHashSet();
                    // The section is rebuilt from numbers, not copied. A comment run is written
                    // only before a wanted row, or before the first row when header is set. Blank
                    // lines are dropped.
                    void Copy(IEnumerable<string> src, Func<int, bool> wanted, bool header)
                    {
                        var pending = new List<string>();
                        int i = 0;
                        foreach (string line in src)
                        {
                            if (IsRow(line))
                            {
                                if (wanted(i++)) { outp.AddRange(pending); outp.Add(Row(rows[r++])); }
                                pending.Clear();
                            }
                            else if (line.Trim().StartsWith(";"))
                            {
                                if (header && i == 0) outp.Add(line);
                                else pending.Add(line);
                            }
                        }
                    }
                    Copy(sec.Lines.Skip(1), i => keepSet.Contains(i), true);
                    if (dadd != null) Copy(dadd.Lines.Skip(1), j => takeSet.Contains(j), false);
                    outp.Add("");
                    break;
                }
                case "linez":
                    outp.Add(sec.Lines[0]);
                    outp.AddRange(linez.Select(Row));
                    outp.Add("");
                    break;
                case "texture list":
                    outp.Add(sec.Lines[0]);
                    outp.AddRange(sec.Lines.Skip(1).Where(l => l.Trim().Length > 0));
                    outp.AddRange(newtex.Select(t => t[0] + "        " + t[1]));
                    outp.Add("");
                    break;
                // The preamble and every other section are written unchanged.
                default:
                    outp.AddRange(sec.Lines);
                    break;
            }
        }
        // A section the target lacks is added at the end, so the props, their lines and their
        // textures still come along.
        if (tadd == null && rows.Count > 0) outp.AddRange(rows.Select(Row).Prepend("[Add Ball]"));
        if (Find(ts, "Linez") == null && linez.Count > 0) outp.AddRange(linez.Select(Row).Prepend("[Linez]"));
        if (Find(ts, "Texture List") == null && newtex.Count > 0) outp.AddRange(newtex.Select(t => t[0] + "        " + t[1]).Prepend("[Texture List]"));
        report.Add($"{take.Count} prop balls" + (moved > 0 ? $" ({moved} moved to the nearest body part this breed has)" : ""));
        return string.Join("\n", outp);
    }

    /// <summary>
    /// Apply the planned copy: the script, the sound lists and WAVs when
    /// sounds were added, and the reaction rows into the .odd's SDB and the
    /// .odx's RDB.
    /// </summary>
    public static void Write(Plan p, string odd, string code)
    {
        string? odx = OdxOf(odd);
        NeWriter.Replace(odd, "SCP", code, p.Scp!);
        if (p.SoundsChanged)
        {
            // Each file gets its own list, falling back to the other. Only files that already
            // carry a sound list are rewritten, each ending with CRLF and a NUL.
            foreach (var (bin, lines) in new[] { (odd, p.SoundList ?? p.SoundListX), (odx!, p.SoundListX ?? p.SoundList) })
                if (bin is not null && NeWriter.Has(bin, "TXT", code + "_SND"))
                    NeWriter.Replace(bin, "TXT", code + "_SND", Encoding.Latin1.GetBytes(string.Join("\r\n", lines!) + "\r\n\0"));
            // WAVs go into the .odx when there is one, otherwise into the .odd.
            foreach (var (wn, wb) in p.Wavs) NeWriter.Add(odx ?? odd, "WAV", wn, wb);
        }
        foreach (var (bin, type) in new[] { (odd, "SDB"), (odx!, "RDB") })
            if (bin is not null && NeWriter.Has(bin, type, code))
            {
                var bytes = File.ReadAllBytes(bin);
                var rs = NeFile.Resources(bytes)[(type, code)];
                var lines = Text(bytes, rs).Split('\n').ToList();
                var seen = new HashSet<int>();
                // Existing rows are replaced in place, so comments and layout around them survive.
                for (int i = 0; i < lines.Count; i++)
                {
                    var nums = Nums(lines[i]);
                    if (nums.Count == 11 && IsRow(lines[i]) && p.Rows.TryGetValue(nums[0], out var v))
                    { lines[i] = TableRow(nums[0], v); seen.Add(nums[0]); }
                }
                // Rows the table lacks go right after its last row, or at the top when it has
                // none.
                int at = lines.FindLastIndex(l => IsRow(l)) + 1;
                foreach (var kv in p.Rows.Where(kv => !seen.Contains(kv.Key)))
                    lines.Insert(at++, TableRow(kv.Key, kv.Value));
                NeWriter.Replace(bin, type, code, Encoding.Latin1.GetBytes(string.Join("\r\n", lines) + "\0"));
            }
    }

    /// <summary>
    /// A tab, then the event and its values, each padded to 4 and joined by a space. For example,
    /// event 5 becomes "   5".
    /// </summary>
    static string TableRow(int ev, int[] v) =>
        "\t" + string.Join(" ", new[] { ev }.Concat(v).Select(x => x.ToString().PadLeft(4)));

    /// Writes the planned reaction rows straight into an installed pet's
    /// .RMB (its first MTB section), keeping a copy of the file as it was.
    public static bool UpdatePet(string folder, string code, Plan p)
    {
        string rmb = Path.Combine(folder, code + ".RMB");
        if (!File.Exists(rmb)) return false;
        var lines = File.ReadAllText(rmb, Encoding.Latin1).Split("\r\n").ToList();
        int section = lines.FindIndex(l => l.StartsWith("MTB Section 1"));
        if (section < 0) return false;
        // Rows start two lines below the section header, and each event's row sits on the line at
        // that event's offset.
        int first = section + 2;
        // The backup is taken before any change and replaces an earlier backup.
        File.Copy(rmb, rmb + ".before-tricks", true);
        foreach (var kv in p.Rows)
        {
            int at = first + kv.Key;
            // Events past the end of the section or the file are skipped.
            if (at < lines.Count && !lines[at].StartsWith("MTB"))
                lines[at] = "\t" + string.Join(" ", kv.Value.Select(x => x.ToString().PadLeft(4)));
        }
        File.WriteAllText(rmb, string.Join("\r\n", lines), Encoding.Latin1);
        return true;
    }
}
