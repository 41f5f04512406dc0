// Stand-in (stubs/): writes New Executable files, a program with segments and relocations
// or a file of resources with a name table, laid out as the project's NE readers read them.

using System.Text;

namespace GameFiles;

public sealed class NeImage
{
    const int Shift = 4, Unit = 1 << Shift;

    public ushort Flags, AutoData, Heap, Stack, Ip, Cs, Sp, Ss;
    /// <summary>Segment bytes, NE segment flags (1 = data), minimum allocation, relocation records.</summary>
    public List<(byte[] Data, ushort Flags, ushort MinAlloc, List<byte[]> Relocs)> Segments = new();
    public List<string> Modules = new();
    /// <summary>The entry table's bundles, without the closing zero.</summary>
    public List<byte> Entries = new();
    public List<(string Type, string Name, byte[] Data)> Resources = new();
    /// <summary>Free header bytes left after the last table, for entries added later.</summary>
    public int Room;
    public string ModuleName = "STANDIN";

    static void U16(List<byte> b, int v) { b.Add((byte)v); b.Add((byte)(v >> 8)); }
    static void Put16(byte[] b, int at, int v) { b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); }
    static int Sectors(int n) => (n + Unit - 1) / Unit;

    /// <summary>Each resource type gets a number of its own; the name table (type 15) gives its name.</summary>
    List<(int Type, List<int> Items)> Types()
    {
        var types = new List<(int, List<int>)>();
        foreach (var name in Resources.Select(r => r.Type).Distinct())
            types.Add((0x8000 | (0x100 + types.Count), Enumerable.Range(0, Resources.Count).Where(i => Resources[i].Type == name).ToList()));
        return types;
    }

    byte[] NameTable(List<(int Type, List<int> Items)> types)
    {
        var t = new List<byte>();
        foreach (var (type, items) in types)
            for (int k = 0; k < items.Count; k++)
            {
                var r = Resources[items[k]];
                var text = Encoding.Latin1.GetBytes(r.Type + "\0" + r.Name + "\0");
                int len = 6 + text.Length; len += len & 1;
                U16(t, len); U16(t, type); U16(t, 0x8000 | (k + 1));
                t.AddRange(text);
                if (((6 + text.Length) & 1) != 0) t.Add(0);
            }
        U16(t, 0);
        return t.ToArray();
    }

    public byte[] Build()
    {
        var types = Types();
        var names = Resources.Count > 0 ? NameTable(types) : null;
        int restabLen = Resources.Count == 0 ? 0 : 2 + 8 * (types.Count + 1) + 12 * (Resources.Count + 1) + 2;
        var resident = new List<byte> { (byte)ModuleName.Length };
        resident.AddRange(Encoding.ASCII.GetBytes(ModuleName)); U16(resident, 0); resident.Add(0);
        var imported = new List<byte> { 0 };
        var modref = new List<byte>();
        foreach (var m in Modules) { U16(modref, imported.Count); imported.Add((byte)m.Length); imported.AddRange(Encoding.ASCII.GetBytes(m)); }
        var entry = new List<byte>(Entries) { 0 };
        // The non-resident name table holds only its closing zero. Linker-built NE files put the
        // module description string in its first entry.
        var nonres = new List<byte> { 0 };

        const int ne = 0x40;
        int segtab = 0x40, restab = segtab + 8 * Segments.Count, resnames = restab + restabLen,
            modtab = resnames + resident.Count, imptab = modtab + modref.Count,
            enttab = imptab + imported.Count, nrtab = enttab + entry.Count;
        int dataAt = Sectors(ne + nrtab + nonres.Count + Room) * Unit;

        var file = new List<byte>(new byte[dataAt]);
        void Align() { while (file.Count % Unit != 0) file.Add(0); }
        var segEntries = new List<(int Sector, int Len, int Flags, int Min)>();
        foreach (var (data, flags, min, relocs) in Segments)
        {
            Align();
            segEntries.Add((file.Count >> Shift, data.Length, flags | (relocs.Count > 0 ? 0x100 : 0), min));
            file.AddRange(data);
            if (relocs.Count > 0) { U16(file, relocs.Count); foreach (var r in relocs) file.AddRange(r); }
        }
        var resEntries = new int[Resources.Count * 2];
        var nameTableAt = (Sector: 0, Len: 0);
        if (names != null) { Align(); nameTableAt = (file.Count >> Shift, Sectors(names.Length)); file.AddRange(names); }
        for (int i = 0; i < Resources.Count; i++)
        {
            Align();
            resEntries[2 * i] = file.Count >> Shift; resEntries[2 * i + 1] = Sectors(Resources[i].Data.Length);
            file.AddRange(Resources[i].Data);
        }
        Align();
        var f = file.ToArray();

        // Only the MZ signature and the NE offset at 0x3C are written. The rest of the MZ header
        // stays zero and no DOS stub program comes before the NE header, unlike linker-built NE
        // files, which carry one.
        f[0] = (byte)'M'; f[1] = (byte)'Z'; BitConverter.GetBytes(ne).CopyTo(f, 0x3C);
        f[ne] = (byte)'N'; f[ne + 1] = (byte)'E';
        Put16(f, ne + 4, enttab); Put16(f, ne + 6, entry.Count);
        Put16(f, ne + 12, Flags); Put16(f, ne + 14, AutoData); Put16(f, ne + 16, Heap); Put16(f, ne + 18, Stack);
        Put16(f, ne + 20, Ip); Put16(f, ne + 22, Cs); Put16(f, ne + 24, Sp); Put16(f, ne + 26, Ss);
        Put16(f, ne + 28, Segments.Count); Put16(f, ne + 30, Modules.Count); Put16(f, ne + 32, nonres.Count);
        Put16(f, ne + 34, segtab); Put16(f, ne + 36, restab); Put16(f, ne + 38, resnames);
        Put16(f, ne + 40, modtab); Put16(f, ne + 42, imptab);
        BitConverter.GetBytes(ne + nrtab).CopyTo(f, ne + 44);
        Put16(f, ne + 50, Shift); f[ne + 54] = 2;   // Windows
        for (int i = 0; i < segEntries.Count; i++)
        {
            var (sector, len, flags, min) = segEntries[i];
            int at = ne + segtab + 8 * i;
            Put16(f, at, sector); Put16(f, at + 2, len); Put16(f, at + 4, flags); Put16(f, at + 6, min);
        }
        resident.CopyTo(f, ne + resnames); modref.CopyTo(f, ne + modtab);
        imported.CopyTo(f, ne + imptab); entry.CopyTo(f, ne + enttab);
        if (names != null)
        {
            int p = ne + restab;
            Put16(f, p, Shift); p += 2;
            Put16(f, p, 0x800F); Put16(f, p + 2, 1); p += 8;
            Put16(f, p, nameTableAt.Sector); Put16(f, p + 2, nameTableAt.Len); Put16(f, p + 4, 0x30); Put16(f, p + 6, 0x8001); p += 12;
            foreach (var (type, items) in types)
            {
                Put16(f, p, type); Put16(f, p + 2, items.Count); p += 8;
                for (int k = 0; k < items.Count; k++, p += 12)
                {
                    Put16(f, p, resEntries[2 * items[k]]); Put16(f, p + 2, resEntries[2 * items[k] + 1]);
                    Put16(f, p + 4, 0x30); Put16(f, p + 6, 0x8000 | (k + 1));
                }
            }
        }
        return f;
    }
}
