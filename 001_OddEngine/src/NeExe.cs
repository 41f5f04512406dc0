/*
 * Parses a 16-bit New Executable from a byte array (header fields, module names, entry table,
 * segment table and per-segment relocation records), then patches each segment's bytes in place.
 * The constructor does all of this in order and ends with Apply, which needs the segments, module
 * names and entry table already read. Internal references get a selector computed from the segment
 * number. Imports get ImportSelector plus an offset that is a dense ID into Imports. Patched
 * locations are kept in RelocAt, and far internal targets in FarTargets.
 */
using System.Buffers.Binary;
using System.Text;

namespace OddEngine;

/// <summary>One loaded segment of a New Executable, ready to be mapped into memory.</summary>
public sealed class NeSeg
{
    /// <summary>
    /// FileLen is the number of bytes stored in the file and MinAlloc the requested allocation;
    /// Size is the larger of the two.
    /// </summary>
    public int Idx, Flags, FileLen, MinAlloc, Size, FileOff;
    public bool IsData;
    public byte[]? Data;                    // Size bytes, relocations already applied
    /// <summary>
    /// Raw 8-byte relocation records: source type, flags, offset of the first fixup, and two target
    /// words whose meaning depends on the flags.
    /// </summary>
    public List<(int Src, int Flg, int Off, int A, int B)> Relocs = new();
    public Dictionary<int, int> RelocAt = new();   // fixup address -> source type
}

/// <summary>
/// A New Executable (.EXE) image: table parsing, segment loading, fixup resolution.
/// </summary>
public sealed class NeExecutable
{
    /// <summary>
    /// Segment n maps to selector ((32+n)&lt;&lt;3)|7, so segment 1 gives 271. ImportSelector
    /// equals (16&lt;&lt;3)|7, which is below every segment selector.
    /// </summary>
    public const int BaseIdx = 32, ImportSelector = 135;
    public readonly byte[] Image;
    public int Flags, AutoData, Heap, Stack, Ip, Cs, Sp, Ss;
    public List<string?> Mods = new();
    public List<(int Ord, int Seg, int Off)> Entries = new();
    public Dictionary<int, (int Seg, int Off)> EntryOf = new();
    /// <summary>
    /// Index 0 is null so that Segs[n] is segment number n, since entries and fixups count segments
    /// from 1.
    /// </summary>
    public List<NeSeg?> Segs = new() { null };
    public List<(string Mod, string Name)> Imports = new();     // flat IDs
    public HashSet<(int Seg, int Off)> FarTargets = new();      // targets of far pointer fixups
    Dictionary<(string, string, bool), int> impIndex = new();
    readonly int imptab;

    public NeExecutable(byte[] d)
    {
        Image = d;
        // The value at 0x3C gives the offset e of the NE header, and the table offsets below are
        // relative to e.
        int e = BinaryPrimitives.ReadInt32LittleEndian(d.AsSpan(0x3C));
        if (d[e] != 'N' || d[e + 1] != 'E') throw new FormatException("not an NE executable");
        Flags = H(e + 12); AutoData = H(e + 14); Heap = H(e + 16); Stack = H(e + 18);
        Ip = H(e + 20); Cs = H(e + 22); Sp = H(e + 24); Ss = H(e + 26);
        int segs = H(e + 28), cnt = H(e + 30), restab = e + H(e + 34),
            modtab = e + H(e + 40); imptab = e + H(e + 42);
        int restab0 = e + H(e + 4), shift = H(e + 50);
        for (int i = 0; i < cnt; i++)
        {
            // Each module reference is an offset into the imported names table, where a length
            // byte comes before the ASCII name.
            int ofs = H(modtab + 2 * i);
            int n = d[imptab + ofs];
            Mods.Add(Encoding.ASCII.GetString(d, imptab + ofs + 1, n));
        }
        int p = restab0, ord = 1;
        // The entry table is a run of bundles, each a count byte and a type byte, ended by a zero
        // count. Ordinals number every slot from 1, unused ones included.
        while (true)
        {
            int n = d[p]; if (n == 0) break;
            int typ = d[p + 1]; p += 2;
            for (int i = 0; i < n; i++)
            {
                // Type 0 bundles take no bytes and only advance the ordinal.
                if (typ != 0)
                {
                    // A 0xFF entry takes 6 bytes, with its segment at +3 and offset at +4. Any
                    // other type is itself the segment number, with 3-byte entries and the offset
                    // at +1.
                    if (typ == 0xFF) { int segno = d[p + 3], v = H(p + 4); p += 6; AddEntry(ord, segno, v); }
                    else { int v = H(p + 1); p += 3; AddEntry(ord, typ, v); }
                }
                ord++;
            }
        }
        for (int i = 0; i < segs; i++)
        {
            // Each segment record is four words: file position in alignment units, stored length,
            // flags and minimum allocation.
            int so = H(restab + 8 * i), sl = H(restab + 8 * i + 2), sf = H(restab + 8 * i + 4), sm = H(restab + 8 * i + 6);
            var s = new NeSeg { Idx = i + 1, Flags = sf, IsData = (sf & 1) != 0 };
            // A zero file position means nothing is stored; a stored length of 0 means 65536.
            s.FileLen = so != 0 ? (sl != 0 ? sl : 65536) : 0;
            s.MinAlloc = sm != 0 ? sm : 65536;
            s.Size = Math.Max(s.FileLen, s.MinAlloc);
            // For example, position 0x20 with shift 4 gives file offset 0x200.
            s.FileOff = so << shift;
            int n = Math.Max(0, Math.Min(s.FileLen, d.Length - s.FileOff));
            // Bytes past FileLen stay zero. If the file is cut short, n clamps the copy and Data
            // ends up shorter than Size.
            s.Data = new byte[n + (s.Size - s.FileLen)];
            Array.Copy(d, s.FileOff, s.Data, 0, n);
            Segs.Add(s);
        }
        // relocation records
        foreach (var s in Segs)
        {
            // Flag 0x100 marks that relocation records follow the segment's stored bytes: a count
            // word, then 8 bytes per record.
            if (s is null || (s.Flags & 0x100) == 0) continue;
            int q = s.FileOff + s.FileLen;
            int cn = H(q); q += 2;
            for (int i = 0; i < cn; i++)
            {
                int a = q + 8 * i;
                s.Relocs.Add((d[a], d[a + 1], H(a + 2), H(a + 4), H(a + 6)));
            }
        }
        Apply();
    }

    int H(int o) => BinaryPrimitives.ReadUInt16LittleEndian(Image.AsSpan(o));
    static int U16(byte[] b, int o) => BinaryPrimitives.ReadUInt16LittleEndian(b.AsSpan(o));
    static void P16(byte[] b, int o, int v) => BinaryPrimitives.WriteUInt16LittleEndian(b.AsSpan(o), (ushort)v);
    /// <summary>
    /// The shift binds after the addition, so this is (BaseIdx+seg)&lt;&lt;3 with the low three
    /// bits set.
    /// </summary>
    public static int SelectorOf(int seg) => (BaseIdx + seg << 3) | 7;

    void AddEntry(int ord, int seg, int off) { Entries.Add((ord, seg, off)); EntryOf[ord] = (seg, off); }
    /// <summary>
    /// Gives each distinct (module, name or ordinal, by-name flag) a sequential ID, which is its
    /// index in Imports. An ordinal is keyed by its decimal text, and the flag keeps it apart from
    /// a name spelled the same way.
    /// </summary>
    int ImpId(string mod, string what, bool byName)
    {
        var key = (mod, what, byName);
        if (!impIndex.TryGetValue(key, out var id)) { id = Imports.Count; impIndex[key] = id; Imports.Add((mod, what)); }
        return id;
    }

    void Apply()
    {
        foreach (var s in Segs)
        {
            if (s is null) continue;
            foreach (var (src, fl, off, a, b) in s.Relocs)
            {
                // The low two flag bits pick the target kind: 0 internal, 1 import by ordinal, 2
                // import by name, 3 skipped. Flag value 4 marks the fixup as additive.
                int typ = fl & 3; bool additive = (fl & 4) != 0;
                if (typ == 3) continue;                       // OS fixup
                int sel, sv;
                if (typ == 0)
                {
                    int mseg, moff;
                    // Segment 0xFF means a movable target looked up by entry ordinal b, and an
                    // unknown ordinal throws. Otherwise the low byte of a is the segment and b the
                    // offset.
                    if ((a & 0xFF) == 0xFF) { var t = EntryOf[b]; mseg = t.Seg; moff = t.Off; }
                    else { mseg = a & 0xFF; moff = b; }
                    sel = SelectorOf(mseg); sv = moff;
                    // Only far pointer (3) and offset (5) fixups to internal targets are recorded
                    // as far targets.
                    if (src is 3 or 5) FarTargets.Add((mseg, moff));
                }
                else if (typ == 1 && Mods[a - 1] == "KERNEL" && (b is 113 or 114))
                { sel = 0; sv = b == 113 ? 3 : 8; }
                else if (typ == 1) { sel = ImportSelector; sv = ImpId(Mods[a - 1]!, b.ToString(), false); }
                else
                {
                    // For a by-name import, b is an offset into the imported names table pointing
                    // at a length-prefixed name.
                    int n = Image[imptab + b];
                    sel = ImportSelector; sv = ImpId(Mods[a - 1]!, Encoding.ASCII.GetString(Image, imptab + b + 1, n), true);
                }
                int o = off;
                // Non-additive fixups form a chain: each patched location holds the offset of the
                // next, until 0xFFFF. Additive ones patch a single location and add the word
                // already there.
                while (true)
                {
                    int next = U16(s.Data!, o);
                    // RelocAt keeps the source type of every patched location, including each link
                    // of a chain.
                    s.RelocAt[o] = src;
                    if (src == 2) P16(s.Data!, o, sel);
                    else if (src == 3) { P16(s.Data!, o, sv + (additive ? next : 0) & 0xFFFF); P16(s.Data!, o + 2, sel); }
                    else if (src == 5) P16(s.Data!, o, sv + (additive ? next : 0) & 0xFFFF);
                    else if (src == 0) s.Data![o] = (byte)(sv & 0xFF);
                    else throw new FormatException("reloc src type " + src);
                    if (additive || next == 0xFFFF) break;
                    o = next;
                }
            }
        }
    }
}
