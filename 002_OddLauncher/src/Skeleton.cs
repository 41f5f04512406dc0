using System.IO;
using System.Text;
using System.Windows.Media;

namespace OddLauncher;

// ODDZREZ.DLL carries the default skeleton and its palette in resources,
// read straight from the file's bytes.
public sealed class Skeleton
{
    public int NumBalls;
    public int[] Sizes;
    public short[][] Frame0;
    /// <summary>
    /// Palette entries the resource never sets stay all-zero colours.
    /// </summary>
    public Color[] Palette = new Color[256];

    public static Skeleton Load(string gameDir)
    {
        var dll = File.ReadAllBytes(Path.Combine(gameDir, "ODDZREZ.DLL"));
        // Resources are looked up by (type, name), giving an offset and a length in the file.
        var res = NeFile.Resources(dll);
        var s = new Skeleton();

        int bhd = res[("BHD", "ODD")].Off;
        // The ball count and each ball's size are unsigned 16-bit values inside the BHD resource.
        s.NumBalls = BitConverter.ToUInt16(dll, bhd + 6);
        s.Sizes = new int[s.NumBalls];
        for (int i = 0; i < s.NumBalls; i++) s.Sizes[i] = BitConverter.ToUInt16(dll, bhd + 28 + i * 2);

        // frame 0 of ODD76 sits at a fixed offset in its resource
        int bdt = res[("BDT", "ODD76")].Off;
        int p = bdt + 79 + 32604 + 16;
        s.Frame0 = new short[s.NumBalls][];
        for (int b = 0; b < s.NumBalls; b++)
        {
            s.Frame0[b] = new short[] { BitConverter.ToInt16(dll, p), BitConverter.ToInt16(dll, p + 2), BitConverter.ToInt16(dll, p + 4) };
            // Each ball's frame-0 position takes three signed 16-bit values, six bytes in all.
            p += 6;
        }

        // OUT: quoted hex RGB triples; the first triple is skipped
        var (off, len) = res[("OUT", "PAL")];
        var palText = Encoding.Latin1.GetString(dll, off, len);
        // Starting idx at -1 is what skips the first triple. Triples past entry 255 are read but
        // not stored.
        int idx = -1, q = 0;
        while ((q = palText.IndexOf('\'', q)) >= 0)
        {
            int end = palText.IndexOf('\'', q + 1);
            if (end < 0) break;
            var parts = palText[(q + 1)..end].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            q = end + 1;
            // Quoted text with fewer than three fields does not advance the palette index.
            if (parts.Length >= 3)
            {
                if (idx >= 0 && idx < 256) s.Palette[idx] = Color.FromRgb(Convert.ToByte(parts[0], 16), Convert.ToByte(parts[1], 16), Convert.ToByte(parts[2], 16));
                idx++;
            }
        }
        return s;
    }
}
