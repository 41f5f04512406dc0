/*
 * Holds one function's disassembly results: segment, entry, instructions, labels, bad spots,
 * tables and two extra offset sets.
 */
using System.Buffers.Binary;

namespace OddEngine;

/// <summary>One disassembled function.</summary>
public sealed class Func
{
    public int Seg, Entry;
    public Dictionary<int, Insn> Insns = null!;
    public HashSet<int> Labels = null!;
    public HashSet<int> Bad = null!;
    public Dictionary<int, List<int>> Tables = null!;
    public HashSet<int> Extra = new();
    public HashSet<int> NoGap = new();
}
