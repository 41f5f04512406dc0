/*
 * Recognises NE executables and reads their resource table into a map from uppercase type and id
 * names to byte offset and length. Names come from the type 15 name table where one exists.
 * BreedName uses this map to read the first line of the TAG resource. IsNe and BreedName turn any
 * exception into false or null, while exceptions from Resources reach its caller.
 */
using System.IO;
using System.IO.Compression;
using System.Text;

namespace OddLauncher;

/// <summary>
/// Reader for ODD files (Windows NE executables - MZ stub with the NE header offset
/// at 0x3C) and their resources.
/// </summary>
public static class NeFile
{
    public static bool IsNe(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var h = new byte[64];
            if (f.Read(h, 0, 64) < 64 || h[0] != 'M' || h[1] != 'Z')
                return false;
            int ne = BitConverter.ToInt32(h, 0x3C);
            // The offset must leave room for the two signature bytes.
            if (ne <= 0 || ne > f.Length - 2)
                return false;
            f.Position = ne;
            return f.ReadByte() == 'N' && f.ReadByte() == 'E';
        }
        catch { return false; }
    }

    /// <summary>
    /// Resource type/id -> (offset, length), both already shifted by the table's
    /// alignment shift.
    /// </summary>
    public static Dictionary<(string Type, string Id), (int Off, int Len)> Resources(byte[] d)
    {
        var res = new Dictionary<(string, string), (int, int)>();
        int ne = BitConverter.ToInt32(d, 0x3C);
        // NE header words at 0x24 and 0x26 hold the resource and resident-name table offsets,
        // relative to the NE header; equal values mean no resource table.
        int rtab = ne + BitConverter.ToUInt16(d, ne + 0x24);
        int res1 = ne + BitConverter.ToUInt16(d, ne + 0x26);
        if (rtab == res1)
            return res;
        // Stored offsets and lengths count in units of 2^shift bytes, e.g. shift 4 turns a stored
        // 0x20 into byte 512.
        int shift = BitConverter.ToUInt16(d, rtab);
        int p = rtab + 2;
        var raw = new Dictionary<(int, int), (int, int)>();
        while (true)
        {
            int typeId = BitConverter.ToUInt16(d, p);
            if (typeId == 0) break;
            int n = BitConverter.ToUInt16(d, p + 2);
            // Each type entry is 8 bytes and is followed by 12-byte resource entries holding
            // offset, length, flags and id.
            p += 8;
            for (int i = 0; i < n; i++)
            {
                // Masking the high bit gives the numeric type and id; a repeated pair keeps its
                // last entry.
                raw[(typeId & 0x7FFF, BitConverter.ToUInt16(d, p + 6) & 0x7FFF)] =
                    (BitConverter.ToUInt16(d, p + 0) << shift, BitConverter.ToUInt16(d, p + 2) << shift);
                p += 12;
            }
        }
        // Names from the type 15 name table; resources without a name keep their numeric ids.
        var names = new Dictionary<(int, int), (string, string)>();
        foreach (var kv in raw)
        {
            if (kv.Key.Item1 != 15)
                continue;
            int o = kv.Value.Item1;
            // Each entry holds a length word, type id, name id, then the null-separated type and
            // resource names; length zero ends it.
            while (o + 6 <= d.Length)
            {
                int len = BitConverter.ToUInt16(d, o);
                if (len == 0) break;
                int tid = BitConverter.ToUInt16(d, o + 2) & 0x7FFF;
                int nid = BitConverter.ToUInt16(d, o + 4) & 0x7FFF;
                var parts = Encoding.Latin1.GetString(d, o + 6, len - 6).Split('\0');
                names[(tid, nid)] = (parts[0], parts.Length > 1 ? parts[1] : "");
                o += len;
            }
        }
        foreach (var kv in raw)
        {
            // Unnamed resources keep decimal ids, e.g. type 10 id 3 becomes ("10", "3").
            var type = names.TryGetValue(kv.Key, out var t) ? t : (kv.Key.Item1.ToString(), kv.Key.Item2.ToString());
            res[(type.Item1.ToUpperInvariant(), type.Item2.ToUpperInvariant())] = kv.Value;
        }
        return res;
    }

    /// <summary>The breed's name: the first line of the TAG resource.</summary>
    public static string BreedName(string oddPath)
    {
        try
        {
            var d = File.ReadAllBytes(oddPath);
            foreach (var kv in Resources(d))
                if (kv.Key.Type == "TAG")
                {
                    // At most 64 bytes, cut at the first CR, LF or NUL.
                    var s = Encoding.Latin1.GetString(d, kv.Value.Off, Math.Min(64, kv.Value.Len));
                    int cut = s.IndexOfAny(new[] { '\r', '\n', '\0' });
                    return (cut >= 0 ? s[..cut] : s).Trim();
                }
        }
        catch { }
        // Also reached when there is no TAG resource.
        return null;
    }
}
