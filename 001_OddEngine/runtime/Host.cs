// The start the engine calls: lays the program's segments out in memory, registers the
// translated functions, sets the Win16 loader's start registers and runs the entry.

using System;
using System.Collections.Generic;
using System.IO;
using static Recomp.Cpu;

namespace Recomp;

public static class Host
{
    public static int Main(string[] args)
    {
        try
        {
            // image.bin: records of u32 selector, i32 length, bytes.
            var image = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "image.bin"));
            var bytes = new Dictionary<uint, byte[]>();
            for (int p = 0; p + 8 <= image.Length; )
            {
                uint sel = BitConverter.ToUInt32(image, p);
                int len = BitConverter.ToInt32(image, p + 4);
                bytes[sel] = image.AsSpan(p + 8, len).ToArray();
                p += 8 + len;
            }

            // Each segment gets a 64K slot of its own, so offsets that wrap stay inside it.
            Mem = new byte[Prog.Segments.Length * 0x10000 + 4];
            uint at = 0;
            foreach (var (sel, _, data) in Prog.Segments)
            {
                // Present, ring 3: 0xF2 is read/write data, 0xFA readable code.
                Describe(sel, at, data ? (byte)0xF2 : (byte)0xFA);
                if (bytes.TryGetValue(sel, out var b)) b.AsSpan(0, Math.Min(b.Length, 0x10000)).CopyTo(Mem.AsSpan((int)at));
                at += 0x10000;
            }
            Prog.Register();

            ds = Prog.DataSel; ss = Prog.StackSel; sp = Prog.InitSp;
            bx = Prog.StackSize; cx = Prog.HeapSize;
            if (!Prog.Funcs.TryGetValue(Prog.EntrySel << 16 | Prog.EntryIp, out var entry))
                throw new GameError($"the entry point {Prog.EntrySel:X4}:{Prog.EntryIp:X4} was not recovered");
            entry();
            return 0;
        }
        catch (GameExit e) { return e.Code; }
        catch (Exception e)
        {
            if (Environment.GetEnvironmentVariable("RECOMP_CRASHLOG") is { Length: > 0 } log)
                File.WriteAllText(log, $"{Prog.ModuleFile} stopped: {e.Message}\r\n{e}\r\n");
            throw;
        }
    }
}
