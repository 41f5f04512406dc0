/*
 * Reads a level's floater animation out of a .odd file, cuts it into frames, draws one frame as a
 * scaled WPF bitmap, recolours it from an outside picture, and writes it back. Read takes the FLH
 * and FLM resources under the id of the file's first TAG resource, and Frames walks the FLH
 * records to find each frame's size and its place in the FLM. Picture and FromPicture both depend
 * on Frames and index the palette directly with FLM bytes. FromPicture never changes the base egg;
 * it works on cloned arrays, and WriteTo stores the result as two separate resource replacements,
 * FLH first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OddLauncher;

/// <summary>
/// A level's FLOATER animation: an FLH header of 40-byte frame records plus an FLM of
/// palettised pictures. Byte 225 is transparent.
/// </summary>
public sealed class Egg
{
    public byte[] Flh = null!, Flm = null!;
    public const byte Clear = 225;

    /// <summary>
    /// Returns null when the file has no TAG resource or lacks the FLH or FLM under that id. Each
    /// slice is clamped to the end of the file, so a resource that claims more bytes than remain is
    /// cut short rather than failing.
    /// </summary>
    public static Egg? Read(string odd)
    {
        byte[] d = File.ReadAllBytes(odd);
        var res = NeFile.Resources(d);
        string? code = res.Keys.Where(k => k.Type == "TAG").Select(k => k.Id).FirstOrDefault();
        if (code == null || !res.TryGetValue(("FLH", code), out var flh) || !res.TryGetValue(("FLM", code), out var flm))
            return null;
        return new Egg
        {
            Flh = d.AsSpan(flh.Off, Math.Min(flh.Len, d.Length - flh.Off)).ToArray(),
            Flm = d.AsSpan(flm.Off, Math.Min(flm.Len, d.Length - flm.Off)).ToArray(),
        };
    }

    public record struct Frame(int Index, int W, int H, int Offset, string Name)
    {
        public int Stride => (W + 3) & ~3;   // the FLM is stored 4-byte padded per row
    }

    public List<Frame> Frames()
    {
        var frames = new List<Frame>();
        // The loop needs room for record i and the record after it, because a frame's FLM offset
        // is read from four bytes into the next record. For example, a 124-byte FLH gives records
        // 0 and 1 (4+40*3=124) but never starts record 2.
        for (int i = 0; 4 + 40 * (i + 2) <= Flh.Length; i++)
        {
            int p = 4 + 40 * i;
            // The four 16-bit values are two corners, so the width is c-a and the height is e-b;
            // for example a=0 and c=30 give W=30, and Stride rounds that up to 32.
            int a = BitConverter.ToInt16(Flh, p + 8), b = BitConverter.ToInt16(Flh, p + 10);
            int c = BitConverter.ToInt16(Flh, p + 12), e = BitConverter.ToInt16(Flh, p + 14);
            if (c - a <= 0 || e - b <= 0) break;   // the terminating all-zero record
            var f = new Frame(i, c - a, e - b, BitConverter.ToInt32(Flh, p + 40 + 4),
                System.Text.Encoding.Latin1.GetString(Flh, p + 24, 16).Split('\0')[0]);
            // Stops at the first frame whose padded rows would run past the FLM. Later frames are
            // then dropped even if they would fit.
            if (f.Offset < 0 || f.Offset + f.Stride * f.H > Flm.Length) break;
            frames.Add(f);
        }
        return frames;
    }

    /// <summary>The picture of one frame, scaled up nearest-neighbour, with the clear byte left transparent.</summary>
    public BitmapSource? Picture(int frame, Color[] palette, int scale = 3)
    {
        var frames = Frames();
        // Only indexes past the end give null; a negative frame number is not caught here.
        if (frame >= frames.Count) return null;
        var f = frames[frame];
        // The buffer starts zeroed, so clear pixels stay fully transparent. Each source pixel
        // fills a scale-by-scale block: a 30-wide frame at scale 3 becomes 90 pixels wide, with
        // rows of 360 bytes.
        byte[] px = new byte[f.W * scale * f.H * scale * 4];
        for (int y = 0; y < f.H; y++)
            for (int x = 0; x < f.W; x++)
            {
                byte ix = Flm[f.Offset + y * f.Stride + x];
                if (ix == Clear) continue;
                var c = palette[ix];
                for (int dy = 0; dy < scale; dy++)
                    for (int dx = 0; dx < scale; dx++)
                    {
                        int o = ((y * scale + dy) * f.W * scale + x * scale + dx) * 4;
                        px[o] = c.B; px[o + 1] = c.G; px[o + 2] = c.R; px[o + 3] = 255;
                    }
            }
        var pic = BitmapSource.Create(f.W * scale, f.H * scale, 96, 96,
            PixelFormats.Bgra32, null, px, f.W * scale * 4);
        // Freezing makes the bitmap unmodifiable, so it can be handed to other threads.
        pic.Freeze();
        return pic;
    }

    /// <summary>A picture file turned into floater frames: every bright pixel of the base frames takes
    /// the picture's colour at the same spot, shaded by its own brightness; clear and dark pixels stay.</summary>
    public static Egg FromPicture(string imageFile, Egg baseEgg, Color[] palette)
    {
        // Brightness is the largest of the three channels, not a weighted luminance.
        static double Lum(Color c) => Math.Max(c.R, Math.Max(c.G, c.B));
        BitmapSource raw = BitmapDecoder.Create(new Uri(Path.GetFullPath(imageFile)),
            BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        // Pictures are shrunk so their longer side is at most 256; for example 1024x512 gets scale
        // 0.25 and becomes 256x128. Smaller pictures are never enlarged.
        double scale = Math.Min(1, 256.0 / Math.Max(raw.PixelWidth, raw.PixelHeight));
        if (scale < 1) raw = new TransformedBitmap(raw,
            new ScaleTransform(scale, scale));
        var bmp = new FormatConvertedBitmap(raw, PixelFormats.Bgra32, null, 0);
        int sw = bmp.PixelWidth, sh = bmp.PixelHeight;
        var src = new byte[sw * sh * 4];
        bmp.CopyPixels(src, sw * 4, 0);

        // the picture's opaque extent and average colour (ignoring see-throughs)
        int minX = sw, maxX = -1, minY = sh, maxY = -1;
        long sr = 0, sg = 0, sb = 0, n = 0;
        for (int y = 0; y < sh; y++)
            for (int x = 0; x < sw; x++)
            {
                int p = (y * sw + x) * 4;
                // A pixel counts as opaque when its alpha is at least 128. Only those pixels widen
                // the bounding box and feed the average colour.
                if (src[p + 3] < 128) continue;
                minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                sr += src[p + 2]; sg += src[p + 1]; sb += src[p]; n++;
            }
        if (n == 0) throw new InvalidDataException("the picture is completely see-through");
        var baseRef = (R: (int)(sr / n), G: (int)(sg / n), B: (int)(sb / n));

        var result = new Egg { Flh = (byte[])baseEgg.Flh.Clone(), Flm = (byte[])baseEgg.Flm.Clone() };
        var cache = new Dictionary<int, byte>();
        // Finds the palette entry closest to an RGB value, using squared distance weighted 3, 4
        // and 2 for red, green and blue. Results are cached by the packed colour, so repeated
        // colours skip the search. The fallback of index 1 is only returned if no candidate entry
        // exists.
        byte Nearest(int r, int g, int b)
        {
            int key = (r << 16) | (g << 8) | b;
            if (cache.TryGetValue(key, out var found)) return found;
            byte best = 1; int bestD = int.MaxValue;
            for (int i = 10; i < 246; i++)      // skip the reserved entries and the clear one
            {
                if (i == Clear) continue;
                var c = palette[i];
                int dr = c.R - r, dg = c.G - g, db = c.B - b;
                int d = dr * dr * 3 + dg * dg * 4 + db * db * 2;
                if (d < bestD) { bestD = d; best = (byte)i; }
            }
            return cache[key] = best;
        }
        // Frames that share an FLM offset share the same pixels, so each distinct offset is
        // recoloured once.
        foreach (var f in baseEgg.Frames().GroupBy(f => f.Offset).Select(g => g.First()))
        {
            // the frame's average brightness, ignoring clear and dark pixels
            double reference = 0; int count = 0;
            for (int y0 = 0; y0 < f.H; y0++)
                for (int x0 = 0; x0 < f.W; x0++)
                {
                    byte ix0 = baseEgg.Flm[f.Offset + y0 * f.Stride + x0];
                    if (ix0 == Clear) continue;
                    double lum0 = Lum(palette[ix0]);
                    // Pixels darker than 40 are outlines or shadows. They are left out of the
                    // average here and left unchanged below.
                    if (lum0 < 40) continue;
                    reference += lum0; count++;
                }
            if (count == 0) continue;
            double average = reference / count;
            for (int y = 0; y < f.H; y++)
                for (int x = 0; x < f.W; x++)
                {
                    int o = f.Offset + y * f.Stride + x;
                    byte ix = baseEgg.Flm[o];
                    if (ix == Clear) continue;
                    double lum = Lum(palette[ix]);
                    if (lum < 40) continue;
                    // where this pixel sits within the frame on the picture, sampled nearest
                    int px = minX + (int)((x + 0.5) / f.W * (maxX - minX + 1));
                    int py = minY + (int)((y + 0.5) / f.H * (maxY - minY + 1));
                    px = Math.Clamp(px, 0, sw - 1); py = Math.Clamp(py, 0, sh - 1);
                    int p = (py * sw + px) * 4;
                    bool opaque = src[p + 3] >= 128;
                    // Sampled pixels that are see-through take the picture's average opaque colour
                    // instead, so no hole appears in the egg.
                    int pr = opaque ? src[p + 2] : baseRef.R, pg = opaque ? src[p + 1] : baseRef.G,
                        pb = opaque ? src[p] : baseRef.B;
                    // shade by the pixel's brightness against the frame's average, kept within 55%..115%
                    double gain = Math.Clamp(0.45 + 0.55 * lum / average, 0.55, 1.15);
                    // A pixel as bright as the frame average keeps the picture's colour (gain
                    // 0.45+0.55=1.0). One twice as bright would get 1.55 and is clamped to 1.15.
                    // Each channel is capped at 255 before the palette lookup.
                    result.Flm[o] = Nearest(Math.Min(255, (int)(pr * gain)), Math.Min(255, (int)(pg * gain)), Math.Min(255, (int)(pb * gain)));
                }
        }
        return result;
    }

    /// <summary>
    /// Replaces the FLH and FLM stored under code in the target file, one resource at a time.
    /// </summary>
    public void WriteTo(string odd, string code)
    {
        NeWriter.Replace(odd, "FLH", code, Flh);
        NeWriter.Replace(odd, "FLM", code, Flm);
    }
}
