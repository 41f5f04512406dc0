/*
 * Projects a ball model onto a 2D canvas and paints it with WPF. Place rotates every ball about a
 * view centre by yaw, then by tilt, and scales the result by zoom. Draw calls Place and turns each
 * visible ball, outline, selection ring and tube into a deferred drawing action tagged with a
 * depth. It then runs those actions farthest first, so nearer shapes cover farther ones. FitZoom
 * picks a zoom from the visible balls' extent, and SavePng uses it with Draw to write a fixed-size
 * PNG.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace OddLauncher;

public static class BallRenderer
{
    public struct Placed { public Ball B; public double Sx, Sy, Depth, R; }

    public static List<Placed> Place(BreedModel m, double yaw, double tilt, double zoom, Point centre)
    {
        double cy = Math.Cos(yaw), sy = Math.Sin(yaw), ct = Math.Cos(tilt), st = Math.Sin(tilt);
        var vis = m.Balls.Where(b => b.Visible).ToList();
        // The centre on each axis is the model's ViewCentre when set, otherwise the midpoint of
        // the visible balls' bounds, otherwise the origin.
        double cx = m.ViewCentre != null ? m.ViewCentre[0] : vis.Count > 0 ? (vis.Min(b => b.X) + vis.Max(b => b.X)) / 2 : 0;
        double cyy = m.ViewCentre != null ? m.ViewCentre[1] : vis.Count > 0 ? (vis.Min(b => b.Y) + vis.Max(b => b.Y)) / 2 : 0;
        double cz = m.ViewCentre != null ? m.ViewCentre[2] : vis.Count > 0 ? (vis.Min(b => b.Z) + vis.Max(b => b.Z)) / 2 : 0;
        var placed = new List<Placed>();
        // Every ball is placed, hidden ones too, so placed[i] matches m.Balls[i] and tube
        // endpoints can index it directly.
        foreach (var b in m.Balls)
        {
            double x = b.X - cx, y = b.Y - cyy, z = b.Z - cz;
            // Yaw turns about the vertical axis; the tilt below then turns the result about the
            // horizontal screen axis, leaving z3 as depth.
            double x2 = x * cy + z * sy;
            double z2 = -x * sy + z * cy;
            double y2 = y * ct - z2 * st;
            double z3 = y * st + z2 * ct;
            // The radius is floored at half a pixel, so tiny balls still get drawn.
            placed.Add(new Placed { B = b,
                Sx = centre.X + x2 * zoom, Sy = centre.Y + y2 * zoom, Depth = z3,
                R = Math.Max(0.5, b.Size / 2 * zoom) });
        }
        return placed;
    }

    public static void Draw(DrawingContext dc, BreedModel m, double yaw, double tilt, double zoom, Point centre, int selected)
    {
        Color[] pal = m.Skel.Palette;
        // Colour indices outside 0..255 show as magenta instead of throwing.
        Color Rgb(int i) => (i < 0 || i >= 256) ? Colors.Magenta : pal[i];
        var brushCache = new Dictionary<(int, int), Brush>();
        Brush brushes(Ball b, int colorOverride = -1)
        {
            // the colour is part of the cache key, so an overridden colour
            // gets a brush of its own instead of a cached one
            int eff = colorOverride >= 0 ? colorOverride : b.Color;
            var tx = (colorOverride < 0 && b.Texture >= 0 && b.Texture < m.Textures.Count) ? m.Textures[b.Texture] : null;
            var key = (tx == null ? -1 : b.Texture, eff);
            if (brushCache.TryGetValue(key, out var br)) return br;
            Brush fb;
            if (tx == null) fb = new SolidColorBrush(Rgb(eff));
            else
            {
                // a textured ball tiles its texture, tinted with the ball's
                // colour, at the current zoom
                var ib = new ImageBrush(tx.Image(Rgb(eff))) { TileMode = TileMode.Tile,
                    ViewportUnits = BrushMappingMode.Absolute,
                    Viewport = new Rect(centre.X, centre.Y, tx.W * zoom, tx.H * zoom),
                    Stretch = Stretch.Fill };
                fb = ib;
            }
            fb.Freeze();
            brushCache[key] = fb;
            return fb;
        }
        var placed = Place(m, yaw, tilt, zoom, centre);
        // Actions are queued with a depth and painted later in one sorted pass.
        var work = new List<(double Depth, Action Draw)>();
        foreach (var p in placed)
        {
            if (!p.B.Visible) continue;
            // The outline queued next gets depth plus R/zoom, so it sorts farther back and the
            // ball covers all of it but the rim.
            work.Add((p.Depth, () => dc.DrawEllipse(brushes(p.B), null, new Point(p.Sx, p.Sy), p.R, p.R)));
            // the outline is a larger ellipse drawn behind the ball
            if (p.B.Outline >= 0)
                work.Add((p.Depth + p.R / Math.Max(zoom, 0.01), () => dc.DrawEllipse(
                    new SolidColorBrush(Rgb(p.B.OutlineColor)), null, new Point(p.Sx, p.Sy), p.R + Math.Max(1, p.B.Outline), p.R + Math.Max(1, p.B.Outline))));
            // The selection ring has depth negative infinity, so it paints last, over everything.
            if (p.B.Index == selected)
                work.Add((double.NegativeInfinity, () => dc.DrawEllipse(null, new Pen(Brushes.Yellow, 2) { DashStyle = DashStyles.Dash }, new Point(p.Sx, p.Sy), p.R + 4, p.R + 4)));
        }
        // tubes between linked balls: a quad whose end widths are a
        // percentage of each ball's radius
        foreach (var ln in m.Lines)
        {
            var a = placed[ln.A]; var b = placed[ln.B];
            if (!a.B.Visible || !b.B.Visible) continue;
            double dx = b.Sx - a.Sx, dy = b.Sy - a.Sy, len = Math.Sqrt(dx*dx + dy*dy);
            // Balls that project onto nearly the same point give no direction to build a quad
            // from.
            if (len < 0.01) continue;
            double nx = -dy / len, ny = dx / len;
            // These are the half-widths at each end; for example, a ball of radius 10 with
            // StartPct 50 gives 5 pixels either side of the centre line.
            double ra = a.R * ln.StartPct / 100, rb = b.R * ln.EndPct / 100;
            var geo = new StreamGeometry();
            using (var g = geo.Open())
            {
                g.BeginFigure(new Point(a.Sx + nx * ra, a.Sy + ny * ra), true, true);
                g.LineTo(new Point(b.Sx + nx * rb, b.Sy + ny * rb), true, false);
                g.LineTo(new Point(b.Sx - nx * rb, b.Sy - ny * rb), true, false);
                g.LineTo(new Point(a.Sx - nx * ra, a.Sy - ny * ra), true, false);
            }
            geo.Freeze();
            // a tube without its own colour takes the first ball's brush
            var brush = ln.Color >= 0 ? brushes(a.B, ln.Color) : brushes(a.B);
            // The small depth bump makes a tube sort just behind a ball at the same depth.
            work.Add(((a.Depth + b.Depth) / 2 + 0.01, () => dc.DrawGeometry(brush, null, geo)));
        }
        // Larger depth paints first.
        foreach (var i in work.OrderByDescending(x => x.Depth)) i.Draw();
    }

    // fit the model's visible cluster into the canvas
    public static double FitZoom(BreedModel m, double w, double h)
    {
        var vis = m.Balls.Where(b => b.Visible).ToList();
        if (vis.Count == 0) return 1;
        double span = Math.Max(Math.Max(vis.Max(b => b.X + b.Size / 2) - vis.Min(b => b.X - b.Size / 2),
                                        vis.Max(b => b.Y + b.Size / 2) - vis.Min(b => b.Y - b.Size / 2)),
                               vis.Max(b => b.Z + b.Size / 2) - vis.Min(b => b.Z - b.Size / 2));
        // For example, a 400 by 300 canvas and a span of 100 give 300 × 0.85 / 100 = 2.55;
        // flooring the span at 1 avoids dividing by zero.
        return Math.Min(w, h) * 0.85 / Math.Max(span, 1);
    }

    public static void SavePng(BreedModel m, string path, double yaw, double tilt, int w = 520, int h = 520)
    {
        // flat mid-grey backdrop
        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
        {
            dc.DrawRectangle(new SolidColorBrush(Color.FromRgb(128, 128, 128)), null, new Rect(0, 0, w, h));
            // The zoom is fitted to the image and the model is centred in it.
            Draw(dc, m, yaw, tilt, FitZoom(m, w, h), new Point(w / 2d, h / 2d), -1);
        }
        // At 96 dpi, the w by h pixel size matches the device-independent units used while
        // drawing.
        var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var fs = File.Create(path);
        enc.Save(fs);
    }
}
