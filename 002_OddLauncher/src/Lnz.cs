using System.Globalization;
using System.Text.RegularExpressions;

namespace OddLauncher;

// A .LNZ is a text file of [sections] holding rows of numbers and names.
// Edits rewrite only the tokens they touch; section names, blank lines,
// ; and // comments, punctuation and line endings are kept as they are.
public sealed class Lnz
{
    public readonly List<(string Name, List<string> Lines)> Sections = new();
    public string Text;

    public static Lnz Parse(string text)
    {
        // keep eol and comments for rewriting, work in lines
        var l = new Lnz { Text = text };
        List<string>? cur = null;
        // Lines before the first section header belong to no section, but Text keeps them.
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.TrimEnd('\r', '\0');
            var t = line.Trim();
            if (t.StartsWith("["))
            {
                int close = t.IndexOf(']');
                cur = new List<string>();
                // A header without ']' takes the rest of the line as its name.
                l.Sections.Add((close > 0 ? t[1..close].Trim() : t[1..].Trim(), cur));
                continue;
            }
            cur?.Add(line);
        }
        return l;
    }

    /// <summary>
    /// Text and Sections are rebuilt together, so they never disagree after an edit.
    /// </summary>
    void Commit(string[] lines)
    {
        Text = string.Join('\n', lines);
        var re = Parse(Text);
        Sections.Clear(); Sections.AddRange(re.Sections);
    }

    /// <summary>
    /// Lines are re-joined with '\n', so adding "\r" to a new line gives CRLF in files that already
    /// use it.
    /// </summary>
    string Eol => Text.Contains("\r\n") ? "\r" : "";
    // lines keep their \r and it is re-joined by '\n', so every split point is '\n'
    const StringSplitOptions Keep = StringSplitOptions.None;

    // the last section with this name
    static int SectionStart(string[] lines, string section)
    {
        // Names match case-insensitively, and -1 means there is no such section.
        int hit = -1;
        for (int i = 0; i < lines.Length; i++)
        {
            var t = lines[i].Trim();
            int close = t.IndexOf(']');
            if (t.StartsWith("[") && close > 0 && t[1..close].Trim().Equals(section, StringComparison.OrdinalIgnoreCase))
                hit = i;
        }
        return hit;
    }
    static int SectionEnd(string[] lines, int start)
    {
        for (int i = start + 1; i < lines.Length; i++)
            if (lines[i].TrimStart().StartsWith("[")) return i;
        return lines.Length;
    }

    static string DataPart(string line)
    {
        int c = line.IndexOf(';');
        if (c >= 0) line = line[..c];
        int d = line.IndexOf("//");
        if (d >= 0) line = line[..d];
        return line;
    }

    // the leading numbers of a data line, with the position and length of each
    // token in the *original* line so only that token is rewritten
    static List<(int At, int Len, double Value)> Numbers(string line)
    {
        var list = new List<(int At, int Len, double Value)>();
        var data = DataPart(line);
        foreach (Match m in Regex.Matches(data, @"[^,\s]+"))
        {
            // Parsing stops at the first token that is not a number, so a trailing name is never
            // read as a value. A line with no leading number is not a data row. Invariant culture
            // makes "1.5" parse the same in every locale.
            if (!double.TryParse(m.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) break;
            list.Add((m.Index, m.Length, v));
        }
        return list;
    }

    static List<int> DataLines(string[] lines, string section)
    {
        var idx = new List<int>();
        int start = SectionStart(lines, section);
        if (start < 0) return idx;
        int stop = SectionEnd(lines, start);
        for (int i = start + 1; i < stop; i++)
            if (Numbers(lines[i]).Count > 0) idx.Add(i);
        return idx;
    }

    // all the data rows in a section, as leading-numbers lists
    public List<double[]> Rows(string section)
    {
        var lines = Text.Split('\n', Keep);
        return DataLines(lines, section).Select(i => Numbers(lines[i]).Select(t => t.Value).ToArray()).ToList();
    }

    public bool SetValue(string section, int row, int column, double value)
    {
        var lines = Text.Split('\n', Keep);
        var rows = DataLines(lines, section);
        if (row < 0 || row >= rows.Count) return false;
        int li = rows[row];
        var nums = Numbers(lines[li]);
        // Values are written as rounded integers, with halves going to even: 2.5 becomes 2.
        string put = ((int)Math.Round(value)).ToString(CultureInfo.InvariantCulture);
        if (column < nums.Count)
        {
            var t = nums[column];
            lines[li] = lines[li][..t.At] + put + lines[li][(t.At + t.Len)..];
        }
        else if (column == nums.Count)
        {
            // a row one field short gets the field appended after its last number
            int after = nums.Count == 0 ? 0 : nums[^1].At + nums[^1].Len;
            lines[li] = lines[li][..after] + ", " + put + lines[li][after..];
        }
        else return false;
        Commit(lines);
        return true;
    }

    // widen a row with pad values until it has count columns
    public void EnsureColumns(string section, int row, int count, double pad)
    {
        var rows = Rows(section);
        if (row < 0 || row >= rows.Count) return;
        // Each padded field is a separate edit and commit, appended one at a time.
        for (int c = rows[row].Length; c < count; c++) SetValue(section, row, c, pad);
    }

    public void AppendRow(string section, string row, bool textRows = false)
    {
        var lines = new List<string>(Text.Split('\n', Keep));
        int start = SectionStart(lines.ToArray(), section);
        if (start < 0)
        {
            // A new section goes before any trailing blank lines, with one blank line ahead of it.
            int end = lines.Count;
            while (end > 0 && lines[end - 1].Trim().Length == 0) end--;
            lines.InsertRange(end, new[] { Eol, "[" + section + "]" + Eol, row + Eol });
        }
        else
        {
            int stop = SectionEnd(lines.ToArray(), start);
            int at = start;
            for (int i = start + 1; i < stop; i++)
            {
                var t = lines[i].Trim();
                // A new row follows the last data row, or in text mode the last non-blank, non-';'
                // line. In an empty section it follows the header.
                if (textRows ? t.Length > 0 && !t.StartsWith(";") : Numbers(lines[i]).Count > 0) at = i;
            }
            lines.Insert(at + 1, row + Eol);
        }
        Commit(lines.ToArray());
    }

    public void DeleteRows(string section, IEnumerable<int> rows)
    {
        var lines = new List<string>(Text.Split('\n', Keep));
        var data = DataLines(lines.ToArray(), section);
        // Removing from the bottom up keeps the earlier line indices valid. Duplicate and
        // out-of-range rows are ignored.
        foreach (int r in rows.Distinct().OrderByDescending(r => r))
            if (r >= 0 && r < data.Count) lines.RemoveAt(data[r]);
        Commit(lines.ToArray());
    }

    // the [Texture List] rows as (file name, second field is "1")
    public List<(string Path, bool Single)> TextureList()
    {
        var list = new List<(string, bool)>();
        var sec = Sections.LastOrDefault(s => s.Name.Equals("Texture List", StringComparison.OrdinalIgnoreCase));
        // With no such section the default tuple has null Lines.
        if (sec.Lines == null) return list;
        foreach (var line in sec.Lines)
        {
            var t = DataPart(line).Trim();
            if (t.Length == 0 || t.StartsWith(";")) continue;
            var f = t.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            list.Add((f[0], f.Length > 1 && f[1] == "1"));
        }
        return list;
    }

    public double Value(string section, int row, double def)
    {
        var rows = Rows(section);
        // def is returned when the section has fewer rows than asked for.
        return row < rows.Count ? rows[row][0] : def;
    }

    public string[] Names(string section)
    {
        // the name is the last field of each row
        var sec = Sections.LastOrDefault(s => s.Name.Equals(section, StringComparison.OrdinalIgnoreCase));
        var list = new List<string>();
        if (sec.Lines == null) return list.ToArray();
        foreach (var line in sec.Lines)
        {
            var t = DataPart(line).Trim();
            if (t.Length == 0 || t.StartsWith(";")) continue;
            // Commas also separate fields here.
            var f = t.Split([',', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            list.Add(f.Length > 0 ? f[^1] : "");
        }
        return list.ToArray();
    }
}
