using System.IO;

namespace OddLauncher;

/// <summary>
/// The SCP resource: little-endian words. Word 0 is the number of action slots, word 1 the count of
/// header words after it; then one 8-word record per slot (Count, From, To, Type, X, Flag, Start,
/// Length) and the script area, where each script is a length word and that many words.
/// </summary>
public static class Scp
{
    /// <summary>One action: its fields and its scripts.</summary>
    public sealed class Action
    {
        public ushort Count, From, To, Type, X, Flag;
        public List<ushort[]> Scripts = new();
    }

    /// <summary>The header words, kept as they are, and the actions in slot order.</summary>
    public static (ushort[] Header, List<Action> Actions) Read(byte[] d)
    {
        ushort W(int i) => BitConverter.ToUInt16(d, 2 * i);
        int n = W(0), h = W(1), slots = 2 + h, area = slots + 8 * n;
        var header = Enumerable.Range(2, h).Select(W).ToArray();
        var actions = new List<Action>();
        for (int k = 0; k < n; k++)
        {
            int s = slots + 8 * k;
            var a = new Action { Count = W(s), From = W(s + 1), To = W(s + 2), Type = W(s + 3), X = W(s + 4), Flag = W(s + 5) };
            // Start is a word index into the script area.
            int p = area + W(s + 6);
            for (int i = 0; i < a.Count; i++)
            {
                int len = W(p);
                if (2 * (p + 1 + len) > d.Length) throw new InvalidDataException($"action {k}'s scripts run past the end of the SCP");
                a.Scripts.Add(Enumerable.Range(p + 1, len).Select(W).ToArray());
                p += 1 + len;
            }
            actions.Add(a);
        }
        return (header, actions);
    }

    /// <summary>The resource again, the scripts laid out in slot order.</summary>
    public static byte[] Write(ushort[] header, List<Action> actions)
    {
        var w = new List<ushort> { (ushort)actions.Count, (ushort)header.Length };
        w.AddRange(header);
        int start = 0;
        foreach (var a in actions)
        {
            int len = a.Scripts.Sum(s => 1 + s.Length);
            w.AddRange(new[] { a.Count, a.From, a.To, a.Type, a.X, a.Flag, (ushort)start, (ushort)len });
            start += len;
        }
        foreach (var s in actions.SelectMany(a => a.Scripts)) { w.Add((ushort)s.Length); w.AddRange(s); }
        return w.SelectMany(BitConverter.GetBytes).ToArray();
    }

    /// <summary>
    /// Each operand of a script as its kind and place. A verb word has its top two bits 01; the words up
    /// to the next verb are its operands. Verb 1 (start action) takes an action ('a'), verb 2 (play sound)
    /// a sound ('d'); every other operand is a number ('n').
    /// </summary>
    public static IEnumerable<(char Kind, int At)> Operands(ushort[] script)
    {
        int verb = -1, nth = 0;
        for (int i = 0; i < script.Length; i++)
        {
            if ((script[i] & 0xC000) == 0x4000) { verb = script[i] & 0x3FFF; nth = 0; continue; }
            bool first = nth++ == 0;
            yield return (first && verb == 1 ? 'a' : first && verb == 2 ? 'd' : 'n', i);
        }
    }

    /// <summary>The two actions have the same fields and the same scripts.</summary>
    public static bool Same(Action a, Action b) =>
        a.Count == b.Count && a.From == b.From && a.To == b.To && a.Type == b.Type && a.X == b.X && a.Flag == b.Flag
        && a.Scripts.Count == b.Scripts.Count && a.Scripts.Zip(b.Scripts).All(p => p.First.AsSpan().SequenceEqual(p.Second));
}
