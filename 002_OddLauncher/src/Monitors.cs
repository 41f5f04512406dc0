using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace OddLauncher;

/// <summary>One screen.  x and y may be negative - that's a screen to the left or above another.</summary>
public sealed record Monitor(string Device, int X, int Y, int Width, int Height, bool Primary)
{
    public string Label { get; init; } = Device;
    public override string ToString() => Label;
}

public static class Monitors
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MonitorInfoEx
    {
        public uint cbSize;
        public RECT rcMonitor, rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }
    struct RECT { public int l, t, r, b; }

    delegate bool EnumProc(nint mon, nint dc, nint rect, nint data);
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(nint dc, nint clip, EnumProc f, nint data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfoW(nint mon, ref MonitorInfoEx info);

    /// <summary>
    /// The screens: the main one first, then the others left to right, and top to bottom where two share a column.  Each is
    /// labelled with its size and with where it stands from the main one.
    /// </summary>
    public static List<Monitor> List()
    {
        var all = new List<Monitor>();
        EnumDisplayMonitors(nint.Zero, nint.Zero, (mon, _, _, _) =>
        {
            // cbSize has to hold the struct's own size so GetMonitorInfoW fills the extended form
            // that carries the device name.
            var info = new MonitorInfoEx { cbSize = (uint)Marshal.SizeOf<MonitorInfoEx>() };
            if (GetMonitorInfoW(mon, ref info))
                all.Add(new Monitor(info.szDevice, info.rcMonitor.l, info.rcMonitor.t,
                    info.rcMonitor.r - info.rcMonitor.l, info.rcMonitor.b - info.rcMonitor.t, (info.dwFlags & 1) != 0));
            // Returning true keeps the enumeration going on to the next screen.
            return true;
        }, nint.Zero);
        // True sorts after false, so descending puts the main screen first. The rest go by left
        // edge, then top edge.
        all = all.OrderByDescending(m => m.Primary).ThenBy(m => m.X).ThenBy(m => m.Y).ToList();
        // If no screen is flagged main, the first in this order stands in. If there are no
        // screens, main is null, but the Select below then has nothing to run on.
        var main = all.FirstOrDefault(m => m.Primary) ?? all.FirstOrDefault();
        // i counts the main screen as 0, so the other screens are numbered from 2.
        return all.Select((m, i) => m == main
            ? m with { Label = $"Main screen  ({m.Width} × {m.Height})" }
            : m with
            {
                // which way out from the main screen the other one stands - to the right, to the left, below or above
                Label = $"Screen {i + 1}, {Position(m, main!)} the main one  ({m.Width} × {m.Height})"
            }).ToList();
    }

    static string Position(Monitor m, Monitor main)
    {
        // This compares centres. For example, a main screen at 0,0 sized 1920×1080 has its centre
        // at 960,540. A 1280×1024 screen at 1920,0 has its centre at 2560,512, which gives dx 1600
        // and dy -28, so it reads "right of".
        int dx = m.X + m.Width / 2 - (main.X + main.Width / 2), dy = m.Y + m.Height / 2 - (main.Y + main.Height / 2);
        // When the two distances are equal, the screen counts as left or right rather than above
        // or below.
        return Math.Abs(dx) >= Math.Abs(dy) ? (dx > 0 ? "right of" : "left of") : dy > 0 ? "below" : "above";
    }

    /// <summary>Which screen it was last told to go to - in case Windows has moved that screen (a cable, or its settings) since.</summary>
    public static string Saved { get => Settings.Get("Monitor"); set => Settings.Set("Monitor", value); }
}
