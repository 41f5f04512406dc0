using System.Text;

namespace OddEngine;

/// <summary>
/// Reachability-driven x86→C#. Walks each function from its entry, stops at ret/jmp/hlt,
/// and emits only what it decoded; a missed byte becomes a Bad() trap that names the
/// offset that was meant to have been code. Segments are emitted from the actual segment
/// count in the NE header so the table can't drift if a title has another one.
/// </summary>
public sealed class Recompiler
{
    public readonly NeExecutable Exe;
    private readonly string path;
    private readonly List<(int Seg, int Off)> labelSeeds;
    private readonly Dictionary<int, byte[]> code = [];

    public readonly OrderedDictionary<(int seg, int off), Func?> funcs = [];
    private readonly Queue<(int seg, int off, bool soft)> queue = [];
    public readonly Dictionary<string, int> unimpl = [];
    // (seg, off) seeded as called (entry points, near/far CALL targets, startup tables).
    // Stronger boundary signal than the 55 8B EC prolog.
    private readonly HashSet<(int, int)> called = [];
    public string Log = "";

    public Recompiler(
        string path,
        byte[] file,
        IEnumerable<(int seg, int off)> seeds,
        IEnumerable<(int seg, int off)> labelSeeds
    )
    {
        Exe = new NeExecutable(file);
        this.path = path;
        foreach (var s in Exe.Segs.Skip(1))
            code[s.Idx] = (byte[])s.Data.Clone();
        this.labelSeeds = [.. labelSeeds];
        Seed(Exe.Cs, Exe.Ip, called: true);
        foreach (var (ord, seg, off) in Exe.Entries)
            if (IsCodeSeg(seg))
                Seed(seg, off, called: true);
        foreach (var (seg, off) in seeds)
            Seed(seg, off, called: true);

        // Startup-table pass: follow a `mov si, X / mov di, Y` copy near the entry and seed
        // the near entry of every 6-byte record in the data segment that starts with zero.
        SeedStartupTables();
        // Far targets that land in code segments are seeded soft.
        foreach (
            var (mseg, off) in Exe.FarTargets.OrderBy(t => t.Seg).ThenBy(t => t.Off)
        )
            if (!Exe.Segs[mseg].IsData)
                Seed(mseg, off, soft: true);
    }

    // Seeds must reference real code segments.
    private bool IsCodeSeg(int seg) => 1 <= seg && seg < Exe.Segs.Count && !Exe.Segs[seg].IsData;

    private Func? Get((int seg, int off) k) => funcs.TryGetValue(k, out var f) ? f : null;

    // ---------- reachability walk ----------

    private void SeedStartupTables()
    {
        var ck = code[Exe.Cs];
        var da = Exe.Segs[Exe.AutoData].Data;
        int pos = Exe.Ip;
        (string Op, long Val)? pend = null;
        for (int n = 0; n < 200; n++)
        {
            Insn I;
            try { I = X86.Decode(ck, pos); } catch (DecodeError) { break; }
            if (I.Op == "mov" && I.Ops[0].Kind == "reg" && I.Ops[1].Kind == "imm")
            {
                if (
                    pend is { Op: "si", Val: var src }
                    && I.Ops[0].Name == "di"
                    && src < I.Ops[1].Val
                    && I.Ops[1].Val <= da.Length
                )
                {
                    for (long t = src; t < I.Ops[1].Val - 5; t += 6)
                    {
                        if (da[t] != 0)
                            continue;
                        Seed(Exe.Cs, da[t + 2] | (da[t + 3] << 8), called: true);
                    }
                }
                pend = (I.Ops[0].Name, I.Ops[1].Val);
            }
            else
                pend = null;
            pos = I.Op == "jmp" && n == 0 ? (int)I.Ops[0].Val : I.Next;
        }
    }

    private void Seed(int seg, int off, bool soft = false, bool called = false)
    {
        if (called)
            this.called.Add((seg, off));
        if (funcs.ContainsKey((seg, off)))
        {
            // A hard seed for an entry still queued soft is queued again, hard.
            if (!soft && funcs[(seg, off)] is null)
                queue.Enqueue((seg, off, false));
            return;
        }
        funcs[(seg, off)] = null;
        queue.Enqueue((seg, off, soft));
    }

    private void Drain()
    {
        while (queue.Count > 0)
        {
            var (seg, off, soft) = queue.Dequeue();
            if (Get((seg, off)) is not null)
                continue;
            var f = Analyze(seg, off, soft);
            if (f is null)
                funcs.Remove((seg, off));
            else
                funcs[(seg, off)] = f;
        }
    }

    /// <summary>Bytes the recompiler claimed as code (reachable instructions).</summary>
    public HashSet<(int seg, int off)> Covered()
    {
        var s = new HashSet<(int, int)>();
        foreach (var f in funcs.Values)
            if (f is not null)
                foreach (var (ip, I) in f.Insns)
                    for (int a = ip; a < ip + I.SizeBytes; a++)
                        s.Add((f.Seg, a));
        return s;
    }

    private int SeedSplitPointers()
    {
        int n = 0;
        int nsegs = Exe.Segs.Count;
        foreach (var f in funcs.Values.ToList())
        {
            if (f is null)
                continue;
            var ns = Exe.Segs[f.Seg];
            var cb = code[f.Seg];
            var offs = f.Insns.Keys.OrderBy(x => x).ToList();
            for (int i = 0; i < offs.Count; i++)
            {
                int ip = offs[i];
                var I = f.Insns[ip];
                int hi = -1;
                for (int a = ip; a < ip + I.SizeBytes - 1; a++)
                    if (ns.RelocAt.TryGetValue(a, out int k) && k == 2)
                    {
                        hi = a;
                        break;
                    }
                if (hi < 0)
                    continue;
                int tseg = ((cb[hi] | (cb[hi + 1] << 8)) >> 3) - NeExecutable.BaseIdx;
                if (tseg < 1 || tseg >= nsegs || Exe.Segs[tseg].IsData)
                    continue;
                foreach (int j in new[] { i - 2, i - 1, i + 1, i + 2 })
                {
                    if (j < 0 || j >= offs.Count)
                        continue;
                    var p = f.Insns[offs[j]];
                    if (p.Op is not ("push" or "mov"))
                        continue;
                    if (p.Ops.Count == 0 || p.Ops[^1].Kind != "imm" || p.Ops[^1].Size != 16)
                        continue;
                    bool clean = true;
                    for (int a = offs[j]; a < offs[j] + p.SizeBytes; a++)
                        if (ns.RelocAt.TryGetValue(a, out int k) && k is not 0)
                            clean = false;
                    if (!clean)
                        continue;
                    int o = (int)p.Ops[^1].Val;
                    if (0 < o && o < code[tseg].Length && !funcs.ContainsKey((tseg, o)))
                    {
                        Seed(tseg, o, soft: true);
                        n++;
                    }
                }
            }
        }
        return n;
    }

    private static int Find(byte[] c, byte[] pat, int from)
    {
        for (int i = from; i <= c.Length - pat.Length; i++)
        {
            int j = 0;
            while (j < pat.Length && c[i + j] == pat[j])
                j++;
            if (j == pat.Length)
                return i;
        }
        return -1;
    }

    public void Run()
    {
        // Split-pointer pre-pass: an instruction carrying a segment relocation next to a
        // push/mov of a clean 16-bit immediate names a function entry; soft-seed it.
        Drain();
        for (int it = 0; it < 4; it++)
        {
            if (SeedSplitPointers() == 0)
                break;
            Drain();
        }

        // Prolog-scan fallback for recovering internal helpers the structural walks
        // can't see. Data segments are skipped.
        for (int it = 0; it < 4; it++)
        {
            var cov = Covered();
            int seeded = 0;
            foreach (var s in Exe.Segs.Skip(1))
            {
                if (s.IsData)
                    continue;
                var cb = code[s.Idx];
                int k = 0;
                while (true)
                {
                    k = Find(cb, PROLOG, k);
                    if (k < 0)
                        break;
                    int start = k > 0 && cb[k - 1] == 0x45 ? k - 1 : k;
                    if (
                        !cov.Contains((s.Idx, k))
                        && !cov.Contains((s.Idx, start))
                        && !funcs.ContainsKey((s.Idx, start))
                    )
                    {
                        Seed(s.Idx, start, soft: true);
                        seeded++;
                    }
                    k += 3;
                }
            }
            Drain();
            if (seeded == 0)
                break;
        }

        AttachLabels();
    }

    // ---------- forced jump tables ----------

    private List<int>? JumpTable(int seg, Insn I, Dictionary<int, Insn> insns)
    {
        var tgt = I.Ops[0];
        if (tgt.Kind != "mem" || tgt.Seg != "cs" || tgt.Asz != 16 || tgt.Base.Count != 1)
            return null;
        var cb = code[seg];
        // With CX = count and BX = base known from the preceding loads, the table sits
        // 4*n past BX after an `add bx, 4`, or at BX+disp when disp is 2, 4 or 6 times n.
        long disp = tgt.Disp;
        var before = insns.Keys
            .Where(a => a < I.Ip)
            .OrderBy(a => a)
            .ToList();
        var near = before.Skip(Math.Max(0, before.Count - 10)).ToList();
        long n = 0;
        long? bx = null;
        long add = 2;
        foreach (var a in near)
        {
            var P = insns[a];
            if (P.Op == "mov" && P.Ops[0].Kind == "reg" && P.Ops[1].Kind == "imm")
            {
                if (P.Ops[0].Name == "cx")
                    n = P.Ops[1].Val;
                if (P.Ops[0].Name == "bx")
                    bx = P.Ops[1].Val;
            }
            if (
                P.Op == "add"
                && P.Ops[0].Kind == "reg"
                && P.Ops[0].Name == "bx"
                && P.Ops[1].Kind == "imm"
            )
                add = P.Ops[1].Val;
        }
        bool indirect = tgt.Base.Count == 1 && tgt.Base[0] == "bx";
        if (n != 0 && bx is not null && indirect && add == 4)
        {
            if (6 * n + bx <= cb.Length)
            {
                long t0 = bx.Value + (4 * n);
                return Enumerable.Range(0, (int)n)
                    .Select(i => cb[t0 + 2 * i] | (cb[t0 + 2 * i + 1] << 8))
                    .ToList();
            }
        }
        if (n != 0 && bx is not null && indirect)
        {
            if (disp == 2 * n || disp == 4 * n || disp == 6 * n)
            {
                if (bx + disp + 2 * n <= cb.Length)
                {
                    long t0 = bx.Value + disp;
                    return Enumerable.Range(0, (int)n)
                        .Select(i => cb[t0 + 2 * i] | (cb[t0 + 2 * i + 1] << 8))
                        .ToList();
                }
            }
        }
        long? cmp = null;
        // Otherwise bound the scan by the nearest `cmp reg, imm` among the last 8 instructions.
        near = near.Skip(Math.Max(0, near.Count - 8)).ToList();
        for (int i = near.Count - 1; i >= 0; i--)
        {
            var C = insns[near[i]];
            if (C.Op == "cmp" && C.Ops[1].Kind == "imm" && C.Ops[0].Kind == "reg")
            {
                cmp = C.Ops[1].Val + 1;
                break;
            }
        }
        var t = new List<int>();
        long hi = cb.Length;
        for (int i = 0; disp + 2 * i + 1 < cb.Length && disp + (2 * i) < hi; )
        {
            if (cmp is not null && i >= cmp)
                break;
            int x = cb[disp + (2 * i)] | (cb[disp + (2 * i) + 1] << 8);
            if (x >= cb.Length)
                break;
            t.Add(x);
            if (x > disp)
                hi = Math.Min(hi, x);
            if (++i > 1024)
                break;
        }
        return t;
    }

    // ---------- function analysis ----------

    private static bool IsCondJump(string op)
    {
        return op[0] == 'j' && !JMPS.Contains(op) || LOOPS.Contains(op);
    }

    private Func? Analyze(int seg, int entry, bool soft)
    {
        var cb = code[seg];
        var insns = new Dictionary<int, Insn>();
        var labels = new HashSet<int> { entry };
        var bad = new HashSet<int>();
        var tables = new Dictionary<int, List<int>>();
        var stack = new List<int> { entry };
        var targets = new List<(int Seg, int Off)>();
        while (stack.Count > 0)
        {
            var cur = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            while (!insns.ContainsKey(cur) && !bad.Contains(cur))
            {
                Insn I;
                try
                {
                    I = X86.Decode(cb, cur);
                }
                catch (DecodeError)
                {
                    if (soft)
                        return null;
                    bad.Add(cur);
                    break;
                }
                insns[cur] = I;
                var op = I.Op;
                if (IsCondJump(op))
                {
                    labels.Add((int)I.Ops[0].Val);
                    stack.Add((int)I.Ops[0].Val);
                }
                else if (op == "jmp")
                {
                    labels.Add((int)I.Ops[0].Val);
                    stack.Add((int)I.Ops[0].Val);
                    break;
                }
                else if (op == "jmpi")
                {
                    var t = JumpTable(seg, I, insns);
                    if (t is not { Count: > 0 })
                        break;
                    tables[cur] = t;
                    foreach (int x in t)
                    {
                        labels.Add(x);
                        stack.Add(x);
                    }
                    break;
                }
                else if (op == "call")
                    targets.Add((seg, (int)I.Ops[0].Val));
                else if (op == "callf")
                {
                    var f = I.Ops[0];
                    if (f.FarSeg != NeExecutable.ImportSelector)
                        targets.Add(((f.FarSeg >> 3) - NeExecutable.BaseIdx, f.Off));
                }
                else if (op == "jmpf")
                {
                    var f = I.Ops[0];
                    if (f.FarSeg == NeExecutable.ImportSelector)
                        break;
                    targets.Add(((f.FarSeg >> 3) - NeExecutable.BaseIdx, f.Off));
                    break;
                }
                else if (TERMINAL.Contains(op))
                    break;
                else if (soft && op is "ins" or "outs" or "in" or "out" or "hlt")
                    return null;
                cur = I.Next;
            }
            if (insns.ContainsKey(cur))
                labels.Add(cur);
        }
        if (soft && bad.Count > 0)
            return null;
        // A soft seed that decodes to a single instruction is only kept if it is a return.
        if (soft && insns.Count < 2 && insns[entry].Op != "ret" && insns[entry].Op != "retf")
            return null;
        foreach (var (tseg, toff) in targets)
            if (IsCodeSeg(tseg))
                Seed(tseg, toff, called: !soft);
        return new Func
        {
            Seg = seg,
            Entry = entry,
            Insns = insns,
            Labels = labels,
            Bad = bad,
            Tables = tables,
        };
    }

    // ---------- extending functions over ending-less stubs ----------

    private bool IsBoundary(int seg, int off)
    {
        if (called.Contains((seg, off)))
            return true;
        var cb = code[seg];
        bool At(int o, byte[] pat)
        {
            if (o + pat.Length > cb.Length)
                return false;
            for (int i = 0; i < pat.Length; i++)
                if (cb[o + i] != pat[i])
                    return false;
            return true;
        }
        return At(off, PROLOG) || At(off, [0x45, 0x55, 0x8B, 0xEC]);
    }

    // Each boundary function (called entry or prolog) grows over label seeds, far targets
    // and code that follows a jmp/ret (past 00/90 padding), up to the next boundary.
    private void AttachLabels()
    {
        static List<int> L(Dictionary<int, List<int>> map, int seg) =>
            map.TryGetValue(seg, out var l) ? l : (map[seg] = []);

        var bnd = new OrderedDictionary<int, List<int>>();
        foreach (var (k, f) in funcs)
            if (f is not null && IsBoundary(k.seg, k.off))
            {
                if (!bnd.TryGetValue(k.seg, out var l))
                    bnd.Add(k.seg, l = []);
                l.Add(k.off);
            }
        var far = new Dictionary<int, List<int>>();
        var labelsBySeg = new Dictionary<int, List<int>>();
        foreach (var (mseg, off) in Exe.FarTargets)
            if (IsCodeSeg(mseg))
                L(far, mseg).Add(off);
        foreach (var (mseg, off) in labelSeeds)
            if (IsCodeSeg(mseg))
                L(labelsBySeg, mseg).Add(off);
        foreach (var (seg, ents) in bnd)
        {
            ents.Sort();
            var cb = code[seg];
            for (int i = 0; i < ents.Count; i++)
            {
                int entry = ents[i];
                int limit = i + 1 < ents.Count ? ents[i + 1] : cb.Length;
                var f = funcs[(seg, entry)]!;
                var cand = new HashSet<int>(L(labelsBySeg, seg).Where(x => entry < x && x < limit));
                foreach (var off in cand.Where(x => !f.Insns.ContainsKey(x)).OrderBy(x => x))
                    Extend(f, off, limit, true);
                foreach (var off in L(far, seg).Where(cc => entry < cc && cc < limit)
                             .Distinct().OrderBy(x => x))
                    if (f.Insns.ContainsKey(off) || Extend(f, off, limit, false))
                        cand.Add(off);
                for (int pass = 0; pass < 6; pass++)
                {
                    var addl = new HashSet<int>();
                    foreach (int a in f.Insns.Keys.OrderBy(x => x).ToList())
                    {
                        if (f.Insns[a].Op is not ("jmp" or "ret" or "retf") || a >= limit)
                            continue;
                        var n = f.Insns[a].Next;
                        while (n < limit && (cb[n] == 0 || cb[n] == 0x90))
                            n++;
                        if (n < limit
                            && !f.Insns.ContainsKey(n)
                            && !f.Bad.Contains(n)
                            && !f.NoGap.Contains(n))
                        {
                            if (Extend(f, n, limit, false)) addl.Add(n);
                            else f.NoGap.Add(n);
                        }
                    }
                    cand.UnionWith(addl);
                    if (addl.Count == 0) break;
                }
                f.Extra = new HashSet<int>(cand.Where(x => f.Insns.ContainsKey(x)));
                f.Labels.UnionWith(f.Extra);
            }
        }
        Drain();
    }

    // ---------- emission ----------

    private bool Extend(Func f, int start, int limit, bool hard)
    {
        // Walk like Analyze but bounded to [.., limit): stop at TERMINAL/jmpi, and for soft
        // walks refuse ins/out/in/hlt and similar, locked instructions and anything at or past
        // limit. On undecodable bytes hard walks mark `bad`, soft ones bail. A soft walk is
        // only committed when its labels stay in the segment, every call target is a known
        // function, and at least three instructions were decoded.
        var cb = code[f.Seg];
        var ind = new Dictionary<int, Insn>();
        var lab = new HashSet<int>([start]);
        var tab = new Dictionary<int, List<int>>();
        var targets = new List<(int Seg, int Off)>();
        var stack = new List<int> { start };
        while (stack.Count > 0)
        {
            var cur = stack[^1];
            stack.RemoveAt(stack.Count - 1);
            while (!ind.ContainsKey(cur) && !f.Insns.ContainsKey(cur))
            {
                Insn I;
                try
                {
                    I = X86.Decode(cb, cur);
                }
                catch (DecodeError)
                {
                    if (!hard)
                        return false;
                    f.Bad.Add(cur);
                    break;
                }
                if (!hard && (I.Op is "ins" or "aas" or "das" or "out" or "hlt" or "int"
                    or "aaa" or "daa" or "aam" or "aad" or "outs" or "iret"
                    or "into" or "xlat" or "in"
                    || I.Lock || cur >= limit))
                    return false;
                ind[cur] = I;
                string op = I.Op;
                if (IsCondJump(op))
                {
                    lab.Add((int)I.Ops[0].Val);
                    stack.Add((int)I.Ops[0].Val);
                }
                else if (op == "jmp")
                {
                    lab.Add((int)I.Ops[0].Val);
                    stack.Add((int)I.Ops[0].Val);
                    break;
                }
                else if (op == "jmpi")
                {
                    var all = new Dictionary<int, Insn>(f.Insns);
                    foreach (var (a, v) in ind) all[a] = v;
                    var t = JumpTable(f.Seg, I, all);
                    if (t is not { Count: > 0 })
                        break;
                    tab[cur] = t;
                    foreach (int x in t)
                    {
                        lab.Add(x);
                        stack.Add(x);
                    }
                    break;
                }
                else if (op == "call")
                    targets.Add((f.Seg, (int)I.Ops[0].Val));
                else if (op is "callf" or "jmpf")
                {
                    var ff = I.Ops[0];
                    if (ff.FarSeg != NeExecutable.ImportSelector)
                        targets.Add(((ff.FarSeg >> 3) - NeExecutable.BaseIdx, ff.Off));
                    if (op is "jmpf")
                        break;
                }
                else if (TERMINAL.Contains(op))
                    break;
                cur = I.Next;
            }
            if (ind.ContainsKey(cur) || f.Insns.ContainsKey(cur))
                lab.Add(cur);
        }
        if (!hard)
        {
            // Soft path: never bake decoded bytes until we know they're safe.
            if (lab.Any(x => x >= cb.Length))
                return false;
            foreach (var (tseg, toff) in targets)
            {
                if (!IsCodeSeg(tseg))
                    return false;
                if (Get((tseg, toff)) is null)
                    return false;
            }
            if (ind.Count < 3)
                return false;
        }
        foreach (var (ip, I) in ind)
            f.Insns[ip] = I;
        f.Labels.UnionWith(lab);
        foreach (var (ip, t) in tab)
            f.Tables[ip] = t;
        foreach (var (tseg, toff) in targets)
            if (IsCodeSeg(tseg))
                Seed(tseg, toff, called: hard);
        return true;
    }

    private static string Fname(int seg, int off) => $"F{seg}_{off:X4}";

    private string ImpName(int idx)
    {
        var (module, name) = Exe.Imports[idx];
        return "Imp." + module + "_" + name;
    }

    private static string SegName(string name, int cs) => name == "cs" ? $"0x{cs:X}u" : name;

    private static string Ea(Operand m)
    {
        var t = new List<string>(m.Base);
        if (m.Disp != 0 || t.Count == 0)
            t.Add($"0x{m.Disp:X}u");
        return string.Join(" + ", t);
    }

    private static string Rd(Operand o, int cs) =>
        o.Kind switch
        {
            "reg" => SegName(o.Name, cs),
            "imm" => $"0x{o.Val:X}u",
            "mem" => $"r{o.Size}({SegName(o.Seg, cs)}, {Ea(o)})",
            _ => throw new EmitError("rd " + o.Kind),
        };

    private static string Wr(Operand o, string e, int cs) =>
        o.Kind switch
        {
            "reg" => o.Name == "cs" ? throw new EmitError("write cs") : $"{o.Name} = {e};",
            "mem" => $"w{o.Size}({SegName(o.Seg, cs)}, {Ea(o)}, {e});",
            _ => throw new EmitError("wr " + o.Kind),
        };

    private string EmitInsn(Func f, Insn I, int cs)
    {
        string rd(Operand o) => Rd(o, cs);
        string wr(Operand o, string e) => Wr(o, e, cs);
        string next = $"0x{I.Next:X}u";
        string selName = $"0x{cs:X}u";
        string seg = SegName(I.SegOv ?? "ds", cs);
        string nl = $"if (ra != 0x{((long)cs << 16) | I.Next:X}u) goto L_nl;";
        var ops = I.Ops;
        switch (I.Op)
        {
            case "mov":
                return wr(ops[0], rd(ops[1]));
            case "add":
            case "or":
            case "adc":
            case "sbb":
            case "and":
            case "sub":
            case "xor":
                return wr(ops[0], $"{I.Op}{ops[0].Size}({rd(ops[0])}, {rd(ops[1])})");
            case "cmp":
                return $"sub{ops[0].Size}({rd(ops[0])}, {rd(ops[1])});";
            case "test":
                return $"and{ops[0].Size}({rd(ops[0])}, {rd(ops[1])});";
            case "inc":
            case "dec":
            case "neg":
                return wr(ops[0], $"{I.Op}{ops[0].Size}({rd(ops[0])})");
            case "not":
                return wr(ops[0], $"~{rd(ops[0])} & 0x{(1L << ops[0].Size) - 1:X}u");
            case "mul":
            case "imul":
            case "div":
            case "idiv":
                return $"{I.Op}{ops[0].Size}({rd(ops[0])});";
            case "imul2":
                return wr(ops[0], $"imul{ops[0].Size}_2({rd(ops[0])}, {rd(ops[1])})");
            case "imul3":
                return wr(ops[0], $"imul{ops[0].Size}_2({rd(ops[1])}, {rd(ops[2])})");
            case "rol":
            case "ror":
            case "rcl":
            case "rcr":
            case "shl":
            case "shr":
            case "sar":
                return wr(ops[0], $"{I.Op}{ops[0].Size}({rd(ops[0])}, {rd(ops[1])})");
            case "shld":
            case "shrd":
                return wr(
                    ops[0],
                    $"{I.Op}{ops[0].Size}({rd(ops[0])}, {rd(ops[1])}, {rd(ops[2])})"
                );
            case "push":
                return $"push{ops[0].Size}({rd(ops[0])});";
            case "pop":
                if (ops[0].Kind == "reg")
                    return wr(ops[0], $"pop{ops[0].Size}()");
                return $"{{ uint t = pop{ops[0].Size}(); {wr(ops[0], "t")} }}";
            case "xchg":
                if (ops[0].Kind == "reg" && ops[1].Kind == "reg" && ops[0].Name == ops[1].Name)
                    return ";";
                return $"{{ uint t = {rd(ops[0])}; {wr(ops[0], rd(ops[1]))} {wr(ops[1], "t")} }}";
            case "lea":
                return wr(ops[0], Ea(ops[1]));
            case "les":
            case "lds":
            case "lss":
            case "lfs":
            case "lgs":
                Operand m = ops[1];
                string so = SegName(m.Seg, cs),
                    ea = Ea(m);
                int n = ops[0].Size / 8;
                return $"{{ uint o = r{ops[0].Size}({so}, {ea}), s = r16({so}, {ea} + {n}u); {ops[0].Name} = o; {I.Op[1..]} = s; }}";
            case "cbw":
                return $"ax = sx8(al);";
            case "cwde":
                return $"eax = sx16(ax);";
            case "cwd":
                return "dx = (ax & 0x8000u) != 0 ? 0xFFFFu : 0u;";
            case "cdq":
                return "edx = (eax & 0x80000000u) != 0 ? 0xFFFFFFFFu : 0u;";
            case "movzx":
                return wr(ops[0], rd(ops[1]));
            case "movsx":
                return wr(ops[0], $"sx{ops[1].Size}({rd(ops[1])})");
            case "nop":
            case "fwait":
            case "cli":
            case "sti":
                return ";";
            case "lahf":
            case "sahf":
            case "pusha":
            case "popa":
            case "daa":
            case "das":
            case "aaa":
            case "aas":
                return I.Op + "();";
            case "aam":
            case "aad":
                return I.Op + "(" + rd(ops[0]) + ");";
            case "pushf":
                return "push16(getflags());";
            case "popf":
                return "setflags(pop16());";
            case "clc":
                return "cf = false;";
            case "stc":
                return "cf = true;";
            case "cmc":
                return "cf = !cf;";
            case "cld":
                return "df = false;";
            case "std":
                return "df = true;";
            case "xlat":
                return $"al = r8({seg}, bx + al);";
            case "enter":
                if (ops[1].Val != 0)
                    throw new EmitError("enter level");
                return $"push16(bp); bp = sp; sp = sp - 0x{ops[0].Val:X}u;";
            case "leave":
                return "sp = bp; bp = pop16();";
            default:
                if (I.Op.StartsWith("set"))
                    return wr(ops[0], COND[I.Op[3..]] + " ? 1u : 0u");
                if (I.Op == "bt" && ops[0].Kind == "reg")
                    return $"bt({rd(ops[0])}, {rd(ops[1])}, {ops[0].Size});";
                if (I.Op is "movs" or "stos" or "lods" or "scas" or "cmps")
                {
                    if (I.Asz != 16)
                        throw new EmitError("32-bit string op");
                    string one =
                        $"{I.Op}{I.Size}({(I.Op is "movs" or "lods" or "cmps" ? seg : "")})";
                    if (I.Rep is null)
                        return one + ";";
                    if (I.Op is "scas" or "cmps")
                    {
                        string cc = I.Rep is "rep" ? "true" : "false";
                        return $"while (cx != 0) {{ {one}; cx = cx - 1; if (zf != {cc}) break; }}";
                    }
                    return $"while (cx != 0) {{ {one}; cx = cx - 1; }}";
                }
                if (I.Op is "verr" or "verw")
                    return $"zf = SelValid({rd(ops[0])});";
                if (I.Op == "lar")
                    return $"if (zf = SelValid({rd(ops[1])})) " + wr(ops[0], $"SelRights({rd(ops[1])})");
                if (I.Op == "lsl")
                    return $"if (zf = SelValid({rd(ops[1])})) " + wr(ops[0], "0xFFFFu");
                if (I.Op == "int")
                    return $"Int({rd(ops[0])});";
                if (I.Op == "fpu")
                {
                    if (ops.Count > 0)
                        return $"Fpu.Mem(0x{I.Fop:X}, 0x{I.ModRm:X}, lin({SegName(ops[0].Seg, cs)}, {Ea(ops[0])}));";
                    return $"Fpu.Reg(0x{I.Fop:X}, 0x{I.ModRm:X});";
                }
                if (I.Op[0] == 'j')
                {
                    if (COND.TryGetValue(I.Op[1..], out string? c))
                        return $"if ({c}) goto {LabelName(ops[0].Val)};";
                }
                if (I.Op == "jcxz")
                    return $"if (cx == 0) goto {LabelName(ops[0].Val)};";
                if (I.Op == "loop")
                    return $"cx = cx - 1; if (cx != 0) goto {LabelName(ops[0].Val)};";
                if (I.Op == "loope")
                    return $"cx = cx - 1; if (cx != 0 && zf) goto {LabelName(ops[0].Val)};";
                if (I.Op == "loopne")
                    return $"cx = cx - 1; if (cx != 0 && !zf) goto {LabelName(ops[0].Val)};";
                if (I.Op == "jmp")
                    return $"goto {LabelName(ops[0].Val)};";
                if (I.Op == "call")
                {
                    // Same-segment near call: direct when the target was recovered, else dispatched.
                    return Get((f.Seg, (int)ops[0].Val)) is null
                        ? $"push16({next}); CallNear({selName}, 0x{ops[0].Val:X}u); {nl}"
                        : $"push16({next}); {Fname(f.Seg, (int)ops[0].Val)}(); {nl}";
                }
                if (I.Op is "callf" or "jmpf")
                {
                    var t = ops[0];
                    string head =
                        I.Op == "callf"
                            ? $"push16({selName}); push16({next}); "
                            : "";
                    string after = I.Op == "jmpf" ? " return;" : "";
                    if (t.FarSeg == NeExecutable.ImportSelector)
                    {
                        return I.Op == "callf"
                            ? $"{head}ra = 0x{((long)cs << 16) | I.Next:X}u; CallImp({t.Off}); {nl} // {ImpName(t.Off)}"
                            : $"{head}ra = r32(ss, sp); CallImp({t.Off});{after} // {ImpName(t.Off)}";
                    }
                    if (I.Op == "callf")
                        after = " " + nl;
                    int ts = (t.FarSeg >> 3) - NeExecutable.BaseIdx;
                    if (Get((ts, t.Off)) is null)
                        return $"{head}CallFar(0x{t.FarSeg:X}u, 0x{t.Off:X}u);{after}";
                    return $"{head}{Fname(ts, t.Off)}();{after}";
                }
                if (I.Op == "calli")
                    return $"{{ uint t = {rd(ops[0])}; push16({next}); CallNear({selName}, t); }} {nl}";
                if (I.Op is "callfi" or "jmpfi")
                {
                    string a = SegName(ops[0].Seg, cs),
                        eaS = Ea(ops[0]);
                    string head = I.Op == "callfi" ? $"push16({selName}); push16({next}); " : "";
                    string after = I.Op == "jmpfi" ? " return;" : " " + nl;
                    return $"{{ uint o = r16({a}, {eaS}), s = r16({a}, {eaS} + 2u); {head}CallFar(s, o); }}{after}";
                }
                if (I.Op == "jmpi")
                {
                    if (f.Tables.TryGetValue(I.Ip, out var t) && t.Count > 0)
                    {
                        string cases = string.Join(
                            " ",
                            t.Distinct()
                                .OrderBy(x => x)
                                .Select(x => $"case 0x{x:X}u: goto {LabelName(x)};")
                        );
                        return $"switch ({rd(ops[0])}) {{ {cases} default: BadJump({selName}, 0x{I.Ip:X}u, {rd(ops[0])}); return; }}";
                    }
                    else
                    {
                        return $"{{ uint t = {rd(ops[0])}; CallNear({selName}, t); return; }}";
                    }
                }
                long imm = ops.Count > 0 ? ops[0].Val : 0;
                if (I.Op == "ret")
                    return
                        $"ra = ({selName} << 16) | pop16(); {(imm != 0 ? $"sp = sp + 0x{imm:X}u; " : "")}return;";
                if (I.Op == "retf")
                    return $"ra = pop32(); {(imm == 0 ? "" : $"sp = sp + 0x{imm:X}u; ")}return;";
                if (I.Op == "iret")
                    return "ra = pop32(); sp = sp + 2u; return;";
                throw new EmitError("unimplemented " + I.Op);
        }
    }

    private void EmitFunc(Func f, List<string> outFuncs)
    {
        int cs = NeExecutable.SelectorOf(f.Seg);
        outFuncs.Add("    public static void " + Fname(f.Seg, f.Entry) + "()");
        outFuncs.Add("    {");
        var order = f.Insns.Keys.OrderBy(x => x).ToList();
        if (order.Count == 0)
        {
            outFuncs.Add($"        Bad(0x{cs:X}u, 0x{f.Entry:X}u, \"not code\"); }}");
            outFuncs.Add("");
            return;
        }
        if (order[0] != f.Entry)
            outFuncs.Add($"        goto L_{f.Entry:X4};");
        // Discover fall-through boundaries: any non-terminal instruction whose successor
        // isn't the next decoded byte needs a label so the emitted code can jump to it.
        for (int i = 0; i < order.Count; i++)
        {
            var I = f.Insns[order[i]];
            if (!TERMINAL.Contains(I.Op) && f.Insns.ContainsKey(I.Next))
                if (i + 1 >= order.Count || order[i + 1] != I.Next)
                    f.Labels.Add(I.Next);
        }
        for (int i = 0; i < order.Count; i++)
        {
            int ip = order[i];
            var I = f.Insns[ip];
            string stmt;
            try
            {
                stmt = EmitInsn(f, I, cs);
            }
            catch (Exception ex)
            {
                string w = ex is EmitError ? ex.Message : ex.GetType().Name + ": " + ex.Message;
                unimpl[w] = unimpl.GetValueOrDefault(w) + 1;
                stmt = $"Bad(0x{cs:X}u, 0x{ip:X}u, \"{w.Replace("\"", "'")}\");";
            }
            string pre = f.Labels.Contains(ip) ? $"L_{ip:X4}: " : "";
            outFuncs.Add($"        {pre}{stmt} // {I.ToString()[6..]}");
            if (TERMINAL.Contains(I.Op))
                continue;
            int? cont = i + 1 < order.Count ? order[i + 1] : null;
            if (I.Next != cont)
            {
                if (f.Insns.ContainsKey(I.Next))
                    outFuncs.Add($"        goto L_{I.Next:X4};");
                else
                    outFuncs.Add(
                        $"        Bad(0x{cs:X}u, 0x{I.Next:X}u, \"fell into undecodable bytes\"); return;"
                    );
            }
        }
        // Undecodable label targets become Bad traps.
        foreach (
            int x in f.Labels.Where(x => !f.Insns.ContainsKey(x)).OrderBy(x => x)
        )
            outFuncs.Add(
                $"        L_{x:X4}: Bad(0x{cs:X}u, 0x{x:X}u, \"jump into undecodable bytes\"); return;"
            );
        // Return-address dispatch into the extra entry points attached to this function.
        if (f.Extra.Count > 0)
        {
            string cases = string.Join(
                " ",
                f.Extra.OrderBy(x => x).Select(x => $"case 0x{((long)cs << 16) | x:X}u: goto L_{x:X4};")
            );
            outFuncs.Add("        L_nl: switch (ra) { " + cases + " } return;");
        }
        else
            outFuncs.Add("        L_nl: return;");
        outFuncs.Add("    }");
        outFuncs.Add("");
    }

    // ---------- whole-program output ----------

    /// <summary>Returns (source files, segment images, emitted instruction count, missing imports)</summary>
    public (List<(string Name, string Text)>, byte[] Segs, int Emitted, List<string> Missing)
        Generate(HashSet<string> implemented)
    {
        var files = new List<(string, string)>();
        var bySeg = new OrderedDictionary<int, List<Func>>();
        foreach (
            var (k, f) in funcs.OrderBy(k => k.Key.seg).ThenBy(k => k.Key.off)
        )
            if (f is not null)
            {
                if (!bySeg.TryGetValue(k.seg, out var l))
                    bySeg.Add(k.seg, l = []);
                l.Add(f);
            }
        const string head =
            "// Generated by recomp.py. Do not edit.\n#pragma warning disable CS0162, CS0164, CS1717, CS0219\n"
            + "using static Recomp.Cpu;\n"
            + "namespace Recomp;\n";
        int emitted = 0;
        foreach (var (seg, fl) in bySeg)
        {
            var o = new List<string>(head.Split('\n'))
            {
                "public static unsafe partial class Prog",
                "{",
            };
            foreach (var f in fl)
            {
                EmitFunc(f, o);
                emitted += f.Insns.Count;
            }
            o.Add("}");
            files.Add(($"Seg{seg:D2}.cs", string.Join("\n", o)));
        }

        // Tables + registration
        var t = new List<string>(head.Split('\n'))
        {
            "public static unsafe partial class Prog",
            "{",
        };
        t.Add("    public const string ModuleFile = \"" + Path.GetFileName(path).ToUpperInvariant() + "\";");
        t.Add(
            $"    public const uint EntrySel = 0x{NeExecutable.SelectorOf(Exe.Cs):X}u, EntryIp = 0x{Exe.Ip:X}u, DataSel = 0x{NeExecutable.SelectorOf(Exe.AutoData):X}u, StackSel = 0x{NeExecutable.SelectorOf(Exe.Ss):X}u;"
        );
        t.Add(
            $"    public const uint InitSp = 0x{Exe.Sp:X}u, HeapSize = 0x{Exe.Heap:X}u, StackSize = 0x{Exe.Stack:X}u;"
        );
        t.Add("    public static readonly (uint sel, int size, bool data)[] Segments = {");
        foreach (var s in Exe.Segs.Skip(1))
            t.Add($"        (0x{NeExecutable.SelectorOf(s.Idx):X}u, 0x{s.Size:X}, {(s.IsData ? "true" : "false")}),");
        t.Add("    };");
        t.Add("    public static void Register()");
        t.Add("    {");
        foreach (var (k, f) in funcs.OrderBy(k => k.Key.seg).ThenBy(k => k.Key.off))
            if (f is not null)
                t.Add(
                    $"        Funcs[0x{((long)NeExecutable.SelectorOf(k.seg) << 16) | k.off:X}u] = {Fname(k.seg, k.off)};"
                );
        t.Add(
            "        ImportNames = new[] { "
                + string.Join(", ", Exe.Imports.Select(i => $"\"{i.Mod}_{i.Name}\""))
                + " };"
        );
        t.Add("        Imports = new System.Action[] {");
        var missing = new List<string>();
        foreach (var (module, name) in Exe.Imports)
        {
            string key = module + "_" + name;
            if (implemented.Contains(key))
                t.Add($"            Imp.{key},");
            else
            {
                missing.Add(key);
                t.Add($"            () => Imp.Missing(\"{key}\"),");
            }
        }
        t.Add("        };");
        t.Add("    }");
        t.Add("}");
        if (missing.Count > 0)
        {
            t.Add("public static unsafe partial class Imp");
            t.Add("{");
            foreach (string i in missing)
                t.Add($"    public static void {i}() => Missing(\"{i}\");");
            t.Add("}");
        }
        files.Add(("SegTables.cs", string.Join("\n", t)));

        // Bake segment images so each title's binary carries its own
        var segs = new MemoryStream();
        foreach (var s in Exe.Segs.Skip(1))
        {
            segs.Write(BitConverter.GetBytes((uint)NeExecutable.SelectorOf(s.Idx)));
            segs.Write(BitConverter.GetBytes(s.Data.Length));
            segs.Write(s.Data);
        }
        return (files, segs.ToArray(), emitted, missing);
    }

    // ---------- driver ----------

    public static (List<(int Seg, int Off)> Seeds, List<(int Seg, int Off)> Labels) ReadSeeds(
        IEnumerable<string> lines
    )
    {
        var seeds = new List<(int, int)>();
        var labels = new List<(int, int)>();
        foreach (string line in lines)
        {
            var f = line.Split('#')[0].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (f.Length == 2)
                seeds.Add((int.Parse(f[0]), Convert.ToInt32(f[1], 16)));
            if (f.Length == 3 && f[0] == "L")
                labels.Add((int.Parse(f[1]), Convert.ToInt32(f[2], 16)));
        }
        return (seeds, labels);
    }

    // ---------- static lookup tables ----------

    private static readonly Dictionary<string, string> COND = new()
    {
        ["o"] = "of",
        ["no"] = "!of",
        ["b"] = "cf",
        ["ae"] = "!cf",
        ["z"] = "zf",
        ["nz"] = "!zf",
        ["be"] = "(cf || zf)",
        ["a"] = "!(cf || zf)",
        ["s"] = "sf",
        ["ns"] = "!sf",
        ["p"] = "pf",
        ["np"] = "!pf",
        ["l"] = "(sf != of)",
        ["ge"] = "(sf == of)",
        ["le"] = "(zf || sf != of)",
        ["g"] = "(!zf && sf == of)",
    };
    private static readonly HashSet<string> TERMINAL =
        ["ret", "retf", "iret", "jmp", "jmpi", "jmpf", "jmpfi", "hlt"];
    private static readonly byte[] PROLOG = [0x55, 0x8B, 0xEC];
    private static readonly HashSet<string> JMPS = ["jmp", "jmpi", "jmpf", "jmpfi"];
    private static readonly HashSet<string> LOOPS = ["loop", "loope", "loopne"];

    internal static string LabelName(long t) => $"L_{t:X4}";

    private sealed class EmitError(string m) : Exception(m) { }
}
