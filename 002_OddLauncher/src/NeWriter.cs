using System;
using System.IO;
using System.Text;

namespace OddLauncher;

/// <summary>
/// An editor for the resource table of a 16-bit (NE) .exe.  Resources are addressed by a type and a name, which the file's
/// name table maps to numbers.  This can rewrite a resource already in the file, and add a new one.
/// </summary>
public static class NeWriter
{
    /// <summary>Replace a resource's contents with <paramref name="data"/> - in place if it fits, growing the file if it doesn't.</summary>
    public static void Replace(string path, string type, string name, byte[] data)
    {
        byte[] c = File.ReadAllBytes(path);
        // Offset 60 of the MZ header holds where the NE header starts.
        int ne = BitConverter.ToInt32(c, 60);
        int rt = ne + BitConverter.ToUInt16(c, ne + 36);                    // where the resource table is
        // Offsets and lengths in the table are counted in units of 1 << sh bytes.
        int sh = BitConverter.ToUInt16(c, rt);                              // its shift count
        int typeNum = -1, idNum = -1;
        int p = rt + 2;
        while (true)
        {
            // Each type block has an 8-byte head followed by count entries of 12 bytes, and the
            // list of blocks ends at a zero type word.
            int tid = BitConverter.ToUInt16(c, p); if (tid == 0) break;
            int count = BitConverter.ToUInt16(c, p + 2); p += 8;
            for (int i = 0; i < count; i++, p += 12)
            {
                // Only type 15, the name table, is read here.
                if ((tid & 0x7FFF) != 0x000F) continue;
                for (int n = BitConverter.ToUInt16(c, p) << sh; n + 6 <= c.Length; )
                {
                    // Each record holds a length (which includes its 6-byte head), a type number
                    // and an id, followed by "TYPE\0NAME\0". A zero length ends the table.
                    int len = BitConverter.ToUInt16(c, n); if (len == 0) break;
                    string[] parts = Encoding.Latin1.GetString(c, n + 6, len - 6).Split('\0');
                    // There is no break, so if two records match, the last one wins.
                    if (parts[0].Equals(type, StringComparison.OrdinalIgnoreCase) && parts.Length > 1 && parts[1].Equals(name, StringComparison.OrdinalIgnoreCase))
                    { typeNum = BitConverter.ToUInt16(c, n + 2) & 0x7FFF; idNum = BitConverter.ToUInt16(c, n + 4) & 0x7FFF; }
                    n += len;
                }
            }
        }
        if (typeNum < 0) throw new InvalidDataException($"resource {type}/{name} is not in {Path.GetFileName(path)}");
        ReplaceById(path, typeNum, idNum, data);
    }

    /// <summary>Replace a resource the file names by type and number rather than by name.</summary>
    public static void ReplaceById(string path, int wantType, int wantId, byte[] data)
    {
        byte[] c = File.ReadAllBytes(path);
        int ne = BitConverter.ToInt32(c, 60);
        int rt = ne + BitConverter.ToUInt16(c, ne + 36);
        int sh = BitConverter.ToUInt16(c, rt);
        int unit = 1 << sh;
        int p = rt + 2;
        while (true)
        {
            int tid = BitConverter.ToUInt16(c, p); if (tid == 0) break;
            int count = BitConverter.ToUInt16(c, p + 2); p += 8;
            for (int i = 0; i < count; i++, p += 12)
            {
                // The high bit only marks the number as numeric, so it is masked off before
                // comparing.
                if ((tid & 0x7FFF) != wantType || (BitConverter.ToUInt16(c, p + 6) & 0x7FFF) != wantId) continue;
                int off = BitConverter.ToUInt16(c, p) << sh, len = BitConverter.ToUInt16(c, p + 2) << sh;
                if (data.Length <= len)
                {
                    // The whole old area is cleared so no tail of the old contents stays behind.
                    // The entry keeps its length.
                    Array.Clear(c, off, len);
                    Buffer.BlockCopy(data, 0, c, off, data.Length);
                    File.WriteAllBytes(path, c);
                }
                else
                {
                    // the new contents go at the end of the file, aligned, and the table entry is pointed there
                    int pad = (c.Length + unit - 1) / unit * unit;
                    // Both values round up to whole units. With unit 16, a 1000-byte file pads to
                    // 1008 and 50 bytes of data take up 64.
                    int big = (data.Length + unit - 1) / unit * unit;
                    // Both values are stored as 16-bit counts of units.
                    if (pad >> sh > 0xFFFF || big >> sh > 0xFFFF) throw new InvalidDataException("the file is too large to grow this resource");
                    byte[] o = new byte[pad + big];
                    Buffer.BlockCopy(c, 0, o, 0, c.Length);
                    Buffer.BlockCopy(data, 0, o, pad, data.Length);
                    // The old area stays in the file, unused.
                    BitConverter.GetBytes((ushort)(pad >> sh)).CopyTo(o, p);
                    BitConverter.GetBytes((ushort)(big >> sh)).CopyTo(o, p + 2);
                    File.WriteAllBytes(path, o);
                }
                return;
            }
        }
        throw new InvalidDataException($"resource {wantType}/{wantId} has no table entry");
    }

    public static bool Has(string path, string type, string name) =>
        NeFile.Resources(File.ReadAllBytes(path)).ContainsKey((type.ToUpperInvariant(), name.ToUpperInvariant()));

    /// <summary>Add a resource, or replace it if <paramref name="type"/>/<paramref name="name"/> is already there.</summary>
    public static void Add(string path, string type, string name, byte[] data)
    {
        // A resource that already exists is replaced, so it never appears twice.
        if (Has(path, type, name)) { Replace(path, type, name, data); return; }
        byte[] c = File.ReadAllBytes(path);
        ushort rd(int o) => BitConverter.ToUInt16(c, o);
        int ne = BitConverter.ToInt32(c, 60), rt = ne + rd(ne + 36), sh = rd(rt), unit = 1 << sh;

        // the name table - which type number the resources of this type carry, and where the table itself sits
        int typeId = -1, ntEntry = -1, ntOff = 0, ntLen = 0;
        int p = rt + 2;
        while (rd(p) != 0)
        {
            int tid = rd(p), count = rd(p + 2); p += 8;
            for (int i = 0; i < count; i++, p += 12)
            {
                if ((tid & 0x7FFF) != 0x000F) continue;
                ntEntry = p; ntOff = rd(p) << sh; ntLen = rd(p + 2) << sh;
                // The type number comes from the name-table record. If several records match, the
                // last one wins.
                for (int bs = ntOff; bs + 6 <= c.Length && rd(bs) != 0; bs += rd(bs))
                    if (Encoding.Latin1.GetString(c, bs + 6, rd(bs) - 6).Split('\0')[0].Equals(type, StringComparison.OrdinalIgnoreCase))
                        typeId = rd(bs + 2);
            }
        }
        if (typeId < 0 || ntEntry < 0) throw new InvalidDataException(Path.GetFileName(path) + " has no " + type + " resources to add to");

        // the new entry joins the end of that type's block, numbered after the highest one there and with the flags of its last entry
        int typeHdr = -1, newEntry = -1, newId = 0, flags = 0;
        for (int n = rt + 2; rd(n) != 0; )
        {
            int tid = rd(n), count = rd(n + 2);
            if ((tid & 0x7FFF) == (typeId & 0x7FFF))
            {
                typeHdr = n;
                // The flags come from the last entry in the block. If the block is empty, newId
                // ends up as 1.
                for (int i = 0; i < count; i++) { newId = Math.Max(newId, rd(n + 8 + 12 * i + 6) & 0x7FFF); flags = rd(n + 8 + 12 * i + 4); }
                newEntry = n + 8 + 12 * count;
            }
            n += 8 + 12 * count;
        }
        if (typeHdr < 0) throw new InvalidDataException("no " + type + " block in " + Path.GetFileName(path));
        newId++;

        // the room there is for another entry: from the end of the non-resident name table up to whichever segment or resource
        // sits lowest in the file
        int heapLow = BitConverter.ToInt32(c, ne + 44), heapEnd = heapLow + rd(ne + 32), room = int.MaxValue;
        for (int i = 0, ent = ne + rd(ne + 34); i < rd(ne + 28); i++, ent += 8)
            if (rd(ent) != 0) room = Math.Min(room, rd(ent) << rd(ne + 50));
        for (int n = rt + 2; rd(n) != 0;)
        {
            int count = rd(n + 2);
            for (n += 8; count-- > 0; n += 12) room = Math.Min(room, rd(n) << sh);
        }
        // Inserting an entry shifts everything from newEntry to heapEnd forward by 12 bytes, so
        // those 12 bytes must be free before the lowest segment or resource data.
        if (heapEnd + 12 > room) throw new InvalidDataException("no room left in " + Path.GetFileName(path) + "'s header for another resource");
        Buffer.BlockCopy(c, newEntry, c, newEntry + 12, heapEnd - newEntry);
        int move = newEntry - ne;
        // These header offsets (entry table, resident names, module references, imported names)
        // count from the NE header, and the ones at or past the insertion point move with it.
        foreach (int q in new[] { 4, 38, 40, 42 }) if (rd(ne + q) >= move) BitConverter.GetBytes((ushort)(rd(ne + q) + 12)).CopyTo(c, ne + q);
        BitConverter.GetBytes(heapLow + 12).CopyTo(c, ne + 44);
        BitConverter.GetBytes((ushort)(rd(typeHdr + 2) + 1)).CopyTo(c, typeHdr + 2);
        // If the name table's own entry lay past the insertion point, it has moved as well.
        if (ntEntry >= newEntry) ntEntry += 12;

        // the resource itself goes at the end of the file, aligned, and the new entry points there
        int pad = (c.Length + unit - 1) / unit * unit, big = (data.Length + unit - 1) / unit * unit;
        byte[] o = new byte[pad + big];
        Buffer.BlockCopy(c, 0, o, 0, c.Length);
        Buffer.BlockCopy(data, 0, o, pad, data.Length);
        BitConverter.GetBytes((ushort)(pad >> sh)).CopyTo(o, newEntry);
        BitConverter.GetBytes((ushort)(big >> sh)).CopyTo(o, newEntry + 2);
        BitConverter.GetBytes((ushort)flags).CopyTo(o, newEntry + 4);
        // 0x8000 marks the id as a number.
        BitConverter.GetBytes((ushort)(newId | 0x8000)).CopyTo(o, newEntry + 6);
        // The last four bytes of an entry are written as zero.
        BitConverter.GetBytes(0).CopyTo(o, newEntry + 8);
        c = o;

        // the name table gets a line for the new resource after its last one - in place if it still fits, else moved to the end
        int ntEnd = ntOff; for (; ntEnd + 6 <= c.Length && rd(ntEnd) != 0; ntEnd += rd(ntEnd)) { }
        byte[] entryName = Encoding.Latin1.GetBytes(type.ToUpperInvariant() + "\0" + name.ToUpperInvariant() + "\0");
        // The record length is rounded up to even. For example, "ICON\0X\0" is 7 bytes, which with
        // the 6-byte head makes 13, rounded to 14.
        int len = 6 + entryName.Length; len += len & 1;
        // The extra 2 bytes leave room for the zero word that ends the table.
        byte[] newTable = new byte[ntEnd - ntOff + len + 2];
        Buffer.BlockCopy(c, ntOff, newTable, 0, ntEnd - ntOff);
        BitConverter.GetBytes((ushort)len).CopyTo(newTable, ntEnd - ntOff);
        BitConverter.GetBytes((ushort)typeId).CopyTo(newTable, ntEnd - ntOff + 2);
        BitConverter.GetBytes((ushort)(newId | 0x8000)).CopyTo(newTable, ntEnd - ntOff + 4);
        Buffer.BlockCopy(entryName, 0, newTable, ntEnd - ntOff + 6, entryName.Length);
        if (newTable.Length <= ntLen) { Array.Clear(c, ntOff, ntLen); Buffer.BlockCopy(newTable, 0, c, ntOff, newTable.Length); }
        else
        {
            // The table moves to the end of the file, and its old area is left in place, unused.
            int pad2 = (c.Length + unit - 1) / unit * unit, big2 = (newTable.Length + unit - 1) / unit * unit;
            byte[] o2 = new byte[pad2 + big2];
            Buffer.BlockCopy(c, 0, o2, 0, c.Length); Buffer.BlockCopy(newTable, 0, o2, pad2, newTable.Length);
            BitConverter.GetBytes((ushort)(pad2 >> sh)).CopyTo(o2, ntEntry);
            BitConverter.GetBytes((ushort)(big2 >> sh)).CopyTo(o2, ntEntry + 2);
            c = o2;
        }
        File.WriteAllBytes(path, c);
    }
}
