// 8086/386 real-mode decoder + instruction tables.

namespace OddEngine;

/// <summary>
/// Decode throws DecodeError for every failure it detects: running past the end of the byte array,
/// too many prefixes, an unlisted opcode or sub-opcode, or a register form where a memory operand
/// is required.
/// </summary>
public sealed class DecodeError : Exception { public DecodeError(string m):base(m){} }

/// <summary>
/// One class serves every operand kind, and Kind selects which fields mean anything. "reg" uses
/// Name, Size and SReg; "imm" and "rel" use Val; "far" uses FarSeg and Off; "mem" uses Seg, Base,
/// Disp, Asz and Size.
/// </summary>
public sealed class Operand
{
    public string Kind;          // reg | imm | rel | mem | far
    public string Name;
    public int Size;             // bits
    public bool SReg;            // segment register name?
    public long Val;
    public int FarSeg, Off;
    /// <summary>
    /// Maps a size in bits to the width keyword printed before "ptr". Decode builds memory operands
    /// with sizes 0, 8, 16, 32 and 48, all of which are keys. Size 0 comes from FPU escapes and
    /// prints no keyword.
    /// </summary>
    static readonly Dictionary<int, string> SizeName = new()
        {[8]="byte",[16]="word",[32]="dword",[48]="fword",[0]="",[64]="qword",[80]="tbyte"};

    public string Seg;
    /// <summary>
    /// Register terms of the effective address, summed in order. Each term is a register name,
    /// optionally with a "*2", "*4" or "*8" suffix. The list is empty for an absolute address.
    /// </summary>
    public List<string> Base;
    public long Disp;
    public int Asz;

    /// <summary>
    /// Memory operands print as width, segment and bracketed sum. For example, Size 16, Seg "ds",
    /// Base [bx, si] and Disp 4 give "word ptr ds:[bx+si+0x4]". Base is copied first, so appending
    /// the displacement leaves the field untouched.
    /// </summary>
    public override string ToString()
    {
        switch (Kind)
        {
            case "reg": return Name;
            case "imm": return $"0x{Val:X}";
            // Rel values are already masked to 16 bits, so four hex digits always suffice.
            case "rel": return $"0x{Val:X4}";
            case "far": return $"{FarSeg:X4}:{Off:X4}";
        }
        var b = new List<string>(Base);
        // The displacement is printed only when nonzero or when there is no base. An absolute
        // address 0 therefore still prints as [0x0].
        if (Disp != 0 || b.Count == 0) b.Add($"0x{Disp:X}");
        return $"{SizeName[Size]} ptr {Seg}:[{string.Join("+", b)}]";
    }
}

public sealed class Insn
{
    /// <summary>
    /// Ip is the offset of the first prefix byte, and SizeBytes counts prefixes, opcode and all
    /// operand bytes. Next is the end offset wrapped to 16 bits: Ip 0xFFFE with 3 bytes gives Next
    /// 0x0001.
    /// </summary>
    public int Ip, Osz, Asz, SizeBytes, Next;
    /// <summary>
    /// Set only for ins, outs and the string opcodes: 8 for the even opcode of each pair, otherwise
    /// the operand size.
    /// </summary>
    public int Size;             // string-op element size (bits)
    /// <summary>
    /// Set only for opcodes D8–DF, whose operation Decode does not name; the raw escape byte and
    /// ModRM are kept instead.
    /// </summary>
    public int Fop, ModRm;       // FPU opcode + modrm for the interpreter
    public string Op;
    public List<Operand> Ops = new();
    /// <summary>
    /// When both F2 and F3 appear, the later one wins. The value is recorded for any opcode, not
    /// only string operations.
    /// </summary>
    public string Rep;           // rep/repne
    /// <summary>
    /// Memory operands read this while they are built, so it must be set during prefix parsing
    /// before any operand decoding.
    /// </summary>
    public string SegOv;
    public bool Lock;
    /// <summary>
    /// Lock and the segment override are not printed. For example, Ip 0x100 with mov ax, 5 prints
    /// "0100: mov ax, 0x5".
    /// </summary>
    public override string ToString() => $"{Ip:X4}: {(Rep != null ? Rep + " " : "")}{Op} {string.Join(", ", Ops)}";
}

/// <summary>
/// Decode turns the bytes at one offset into a single Insn, and the tables below are indexed by
/// encoding fields.
/// </summary>
public static class X86
{
    /// <summary>
    /// The order matches the 3-bit register field, values 0 to 7.
    /// </summary>
    static readonly string[] R16 = {"ax","cx","dx","bx","sp","bp","si","di"};
    /// <summary>
    /// Indices 4–7 are the high-byte registers, not low halves of sp, bp, si and di.
    /// </summary>
    static readonly string[] R8 = {"al","cl","dl","bl","ah","ch","dh","bh"};
    static readonly string[] R32 = R16.Select(r => "e" + r).ToArray();
    /// <summary>
    /// Indices 0–5 match the segment-register field; SReg rejects 6 and 7.
    /// </summary>
    static readonly string[] SEG = {"es","cs","ss","ds","fs","gs"};
    /// <summary>
    /// Indexed by bits 3–5 of opcodes 00–3F and by the reg field of opcodes 80–83.
    /// </summary>
    static readonly string[] ALU = {"add","or","adc","sbb","and","sub","xor","cmp"};
    /// <summary>
    /// Index 6 maps to shl as well as index 4.
    /// </summary>
    static readonly string[] SHF = {"rol","ror","rcl","rcr","shl","shr","shl","sar"};
    /// <summary>
    /// Indexed by the low nibble of 70–7F, 0F 80–8F and 0F 90–9F. Mnemonics are formed as "j" or
    /// "set" plus the entry.
    /// </summary>
    public static readonly string[] CC = {"o","no","b","ae","z","nz","be","a","s","ns","p","np","l","ge","le","g"};

    /// <summary>
    /// Any size other than 8 or 16 selects the 32-bit name.
    /// </summary>
    static Operand Reg(int n, int size) => new() { Kind="reg", Name=size==8?R8[n]:size==16?R16[n]:R32[n], Size=size };
    static Operand SReg(int n) { if (n>5) throw new DecodeError("bad sreg"); return new() { Kind="reg", Name=SEG[n], Size=16, SReg=true }; }
    /// <summary>
    /// Masks the value to the operand width, so a sign-extended byte becomes a wide pattern. For
    /// example, S8 yielding -2 with size 16 gives Val 0xFFFE.
    /// </summary>
    static Operand Imm(long v, int size) => new() { Kind="imm", Val=v & ((1L<<size)-1), Size=size };

    /// <summary>
    /// Prefixes come first, then one or two opcode bytes, then ModRM, SIB, displacement and
    /// immediates in encoding order. Each step goes through local readers that advance the shared
    /// cursor p. The returned Insn carries the decoded mnemonic, operands, length and next offset.
    /// </summary>
    public static Insn Decode(byte[] code, int ip)
    {
        var I = new Insn { Ip = ip };
        // The defaults are 16-bit operand and address sizes; prefixes 66 and 67 switch them to 32.
        int p = ip, osz = 16, asz = 16;
        // Bounds are checked only against the array length.
        int U8() { if (p >= code.Length) throw new DecodeError("eof"); return code[p++]; }
        // Little-endian, so bytes 34 12 read as 0x1234.
        int U16() { if (p + 2 > code.Length) throw new DecodeError("eof"); int v = code[p] | code[p + 1] << 8; p += 2; return v; }
        // The low word is read first, because C# evaluates operands left to right.
        long U32() => (long)U16() | (long)U16() << 16;
        // Sign-extends a byte, so 0xF0 gives -16.
        int S8() { int v = U8(); return (v & 0x80) != 0 ? v - 256 : v; }
        long Uv() => osz == 16 ? U16() : U32();

        int? modrm = null;
        // ModRM is read at most once and cached, so Rm, RegF and Sub all see the same byte
        // whichever calls first. Rm also reads SIB and displacement, so it must run before any
        // immediate is read.
        int GetModRm() { if (modrm == null) modrm = U8(); return modrm.Value; }

        Operand Rm(int size)
        {
            int m = GetModRm(), mod = m >> 6, rm = m & 7;
            // The register form ignores address size. Sizes other than 8, 16 or 32 (0 for FPU
            // escapes, 48 for far pointers) name a 16-bit register.
            if (mod == 3) return Reg(rm, size == 8 || size == 16 || size == 32 ? size : 16);
            List<string> B; string defSeg; long disp = 0;
            if (asz == 16)
            {
                B = new[] { new[]{"bx","si"}, new[]{"bx","di"}, new[]{"bp","si"}, new[]{"bp","di"},
                            new[]{"si"}, new[]{"di"}, new[]{"bp"}, new[]{"bx"} }[rm].ToList();
                // mod 0 with rm 6 means an absolute 16-bit address with no base. With mod 1, the
                // byte is sign-extended and masked to 16 bits: 0xFC gives 0xFFFC.
                if (mod == 0 && rm == 6) { B = new(); disp = U16(); }
                else if (mod == 1) disp = S8() & 0xFFFF;
                else if (mod == 2) disp = U16();
                // Addresses built on bp default to the stack segment.
                defSeg = B.Contains("bp") ? "ss" : "ds";
                return new() { Kind="mem", Size=size, Seg=I.SegOv ?? defSeg, Base=B, Disp=disp, Asz=16 };
            }
            B = new(); defSeg = "ds";
            if (rm == 4)
            {
                // In SIB, scale 0–3 means factor 1, 2, 4 or 8, and index 4 means no index. For
                // example, 0x88 gives scale 2, index ecx, base eax, which reads as eax+ecx*4.
                int sib = U8(), scale = sib >> 6, idx = (sib >> 3) & 7, bs = sib & 7;
                // Base 5 with mod 0 means a 32-bit displacement with no base. That displacement is
                // read here only, since the mod 1 and mod 2 reads below do not fire for mod 0.
                if (bs == 5 && mod == 0) disp = U32();
                else { B.Add(R32[bs]); if (bs == 4 || bs == 5) defSeg = "ss"; }
                if (idx != 4) B.Add(R32[idx] + (scale != 0 ? $"*{1 << scale}" : ""));
            }
            else if (rm == 5 && mod == 0) disp = U32();
            else { B.Add(R32[rm]); if (rm == 5) defSeg = "ss"; }
            // The 8-bit displacement is sign-extended to 32 bits, so 0xFC gives 0xFFFFFFFC.
            if (mod == 1) disp = S8() & 0xFFFFFFFFL;
            else if (mod == 2) disp = U32();
            return new() { Kind="mem", Size=size, Seg=I.SegOv ?? defSeg, Base=B, Disp=disp, Asz=32 };
        }
        // RegF names the reg field as a general register; Sub returns the same field used as an
        // opcode extension.
        Operand RegF(int size) => Reg((GetModRm() >> 3) & 7, size);
        int Sub() => (GetModRm() >> 3) & 7;

        void Set(string op, Operand[] ops) { I.Op = op; I.Ops = ops.ToList(); }
        // Callers read the offset first and the segment word second, following the encoding, then
        // pass the segment first here.
        Operand Far(int s, long fu) => new() { Kind="far", FarSeg=s, Off=(int)fu };
        // p is already past the whole instruction when Rel is called, so the target is relative to
        // the next instruction. For example, EB FE at 0x100 ends at 0x102, and -2 gives 0x100.
        // Targets wrap to 16 bits even with 32-bit displacements.
        Operand Rel(long r) => new() { Kind="rel", Val=(p + r) & 0xFFFF };

        int b;
        // prefixes
        do
        {
            // The loop accepts at most 8 prefixes: if the ninth byte is also a prefix, the loop
            // exits and decoding fails.
            b = U8();
            switch (b)
            {
                case 0x26: I.SegOv="es"; break; case 0x2E: I.SegOv="cs"; break;
                case 0x36: I.SegOv="ss"; break; case 0x3E: I.SegOv="ds"; break;
                case 0x64: I.SegOv="fs"; break; case 0x65: I.SegOv="gs"; break;
                case 0x66: osz = 32; break; case 0x67: asz = 32; break;
                case 0xF0: I.Lock = true; break;
                case 0xF2: I.Rep="repne"; break; case 0xF3: I.Rep="rep"; break;
                // The first non-prefix byte stays in b as the opcode.
                default: goto done;
            }
        } while (p - ip <= 8);
        throw new DecodeError("prefixes");
        done:
        I.Osz = osz; I.Asz = asz;

        // ---- main opcode map ----
        if (b < 0x40 && (b & 7) < 6)
        {
            // Covers opcodes 00–3F whose low three bits are 0–5. Low bits 0 and 1 mean r/m then
            // reg (byte, then full size), 2 and 3 reverse the order, and 4 and 5 mean accumulator
            // with immediate. For example, 0x03 is add reg, r/m. Low bits 6 and 7 fall through to
            // the switch below.
            var op = ALU[b >> 3];
            int kind = b & 7;
            if (kind == 0) { var r = Rm(8); Set(op, new[]{ r, RegF(8) }); }
            else if (kind == 1) { var r = Rm(osz); Set(op, new[]{ r, RegF(osz) }); }
            else if (kind == 2) { var r = Rm(8); Set(op, new[]{ RegF(8), r }); }
            else if (kind == 3) { var r = Rm(osz); Set(op, new[]{ RegF(osz), r }); }
            else if (kind == 4) Set(op, new[]{ Reg(0,8), Imm(U8(),8) });
            else Set(op, new[]{ Reg(0,osz), Imm(Uv(),osz) });
            // Jumps past the switch to fill in length and next offset.
            goto emit;
        }
        switch (b)
        {
            // b>>3 picks the segment: 0x06 is es, 0x0E is cs, 0x16 is ss, 0x1E is ds. There is no
            // pop cs, since 0x0F is the two-byte escape.
            case 0x06: case 0x0E: case 0x16: case 0x1E: Set("push", new[]{ SReg(b>>3) }); break;
            case 0x07: case 0x17: case 0x1F: Set("pop",  new[]{ SReg(b>>3) }); break;
            case 0x27: Set("daa", Array.Empty<Operand>()); break;
            case 0x2F: Set("das", Array.Empty<Operand>()); break;
            case 0x37: Set("aaa", Array.Empty<Operand>()); break;
            case 0x3F: Set("aas", Array.Empty<Operand>()); break;
            case 0x40: case 0x41: case 0x42: case 0x43: case 0x44: case 0x45: case 0x46: case 0x47:
                Set("inc", new[]{ Reg(b & 7, osz) }); break;
            case 0x48: case 0x49: case 0x4A: case 0x4B: case 0x4C: case 0x4D: case 0x4E: case 0x4F:
                Set("dec", new[]{ Reg(b & 7, osz) }); break;
            case 0x50: case 0x51: case 0x52: case 0x53: case 0x54: case 0x55: case 0x56: case 0x57:
                Set("push", new[]{ Reg(b & 7, osz) }); break;
            case 0x58: case 0x59: case 0x5A: case 0x5B: case 0x5C: case 0x5D: case 0x5E: case 0x5F:
                Set("pop", new[]{ Reg(b & 7, osz) }); break;
            case 0x60: Set("pusha", Array.Empty<Operand>()); break;
            case 0x61: Set("popa", Array.Empty<Operand>()); break;
            case 0x68: Set("push", new[]{ Imm(Uv(), osz) }); break;
            case 0x69: { var r = Rm(osz); var d = RegF(osz); Set("imul3", new[]{ d, r, Imm(Uv(),osz) }); break; }
            // The byte immediate is sign-extended and then masked to the operand size.
            case 0x6A: Set("push", new[]{ Imm(S8(), osz) }); break;
            case 0x6B: { var r = Rm(osz); var d = RegF(osz); Set("imul3", new[]{ d, r, Imm(S8(),osz) }); break; }
            // These have no explicit operands; the element size goes in Size instead.
            case 0x6C: case 0x6D: Set("ins", Array.Empty<Operand>()); I.Size=(b&1)==0?8:osz; break;
            case 0x6E: case 0x6F: Set("outs", Array.Empty<Operand>()); I.Size=(b&1)==0?8:osz; break;
            case 0x70: case 0x71: case 0x72: case 0x73: case 0x74: case 0x75: case 0x76: case 0x77:
            case 0x78: case 0x79: case 0x7A: case 0x7B: case 0x7C: case 0x7D: case 0x7E: case 0x7F:
            { int r = S8(); Set("j" + CC[b & 15], new[]{ Rel(r) }); break; }
            // 0x82 decodes identically to 0x80.
            case 0x80: case 0x82: { var r = Rm(8); Set(ALU[Sub()], new[]{ r, Imm(U8(),8) }); break; }
            case 0x81: { var r = Rm(osz); Set(ALU[Sub()], new[]{ r, Imm(Uv(),osz) }); break; }
            case 0x83: { var r = Rm(osz); Set(ALU[Sub()], new[]{ r, Imm(S8(),osz) }); break; }
            case 0x84: { var r = Rm(8); Set("test", new[]{ r, RegF(8) }); break; }
            case 0x85: { var r = Rm(osz); Set("test", new[]{ r, RegF(osz) }); break; }
            case 0x86: { var r = Rm(8); Set("xchg", new[]{ r, RegF(8) }); break; }
            case 0x87: { var r = Rm(osz); Set("xchg", new[]{ r, RegF(osz) }); break; }
            case 0x88: { var r = Rm(8); Set("mov", new[]{ r, RegF(8) }); break; }
            case 0x89: { var r = Rm(osz); Set("mov", new[]{ r, RegF(osz) }); break; }
            case 0x8A: { var r = Rm(8); Set("mov", new[]{ RegF(8), r }); break; }
            case 0x8B: { var r = Rm(osz); Set("mov", new[]{ RegF(osz), r }); break; }
            // Uses size 16, so the register form names a 16-bit register whatever the operand
            // size.
            case 0x8C: { var r = Rm(16); Set("mov", new[]{ r, SReg(Sub()) }); break; }
            case 0x8D: { var r = Rm(osz); if (r.Kind!="mem") throw new DecodeError("lea reg"); Set("lea", new[]{ RegF(osz), r }); break; }
            case 0x8E: { var r = Rm(16); Set("mov", new[]{ SReg(Sub()), r }); break; }
            case 0x8F: { var r = Rm(osz); Set("pop", new[]{ r }); break; }
            case 0x90: Set("nop", Array.Empty<Operand>()); break;
            // 0x90 is handled separately as nop, so xchg ax, ax is never produced.
            case 0x91: case 0x92: case 0x93: case 0x94: case 0x95: case 0x96: case 0x97:
                Set("xchg", new[]{ Reg(0,osz), Reg(b&7,osz) }); break;
            case 0x98: Set(osz==16?"cbw":"cwde", Array.Empty<Operand>()); break;
            case 0x99: Set(osz==16?"cwd":"cdq", Array.Empty<Operand>()); break;
            // The offset has the operand size and is followed by a 16-bit segment.
            case 0x9A: { long s=Uv(); int f=U16(); Set("callf",new[]{Far(f,s)}); break; }
            case 0x9B: Set("fwait", Array.Empty<Operand>()); break;
            case 0x9C: Set("pushf", Array.Empty<Operand>()); break;
            case 0x9D: Set("popf", Array.Empty<Operand>()); break;
            case 0x9E: Set("sahf", Array.Empty<Operand>()); break;
            case 0x9F: Set("lahf", Array.Empty<Operand>()); break;
            // A0 and A1 load the accumulator; A2 and A3 store it. The absolute offset has no ModRM
            // and its width follows the address size.
            case 0xA0: case 0xA1: case 0xA2: case 0xA3:
            {
                int size=(b&1)==0?8:osz; long addr = asz==16?U16():U32();
                var mem = new Operand{Kind="mem",Size=size,Seg=I.SegOv??"ds",Base=new List<string>(),Disp=addr,Asz=asz};
                var acc = Reg(0,size);
                if (b<0xA2) Set("mov",new[]{acc,mem}); else Set("mov",new[]{mem,acc});
                break;
            }
            case 0xA4: case 0xA5: Set("movs", Array.Empty<Operand>()); I.Size=(b&1)==0?8:osz; break;
            case 0xA6: case 0xA7: Set("cmps", Array.Empty<Operand>()); I.Size=(b&1)==0?8:osz; break;
            case 0xA8: Set("test", new[]{ Reg(0,8), Imm(U8(),8) }); break;
            case 0xA9: Set("test", new[]{ Reg(0,osz), Imm(Uv(),osz) }); break;
            case 0xAA: case 0xAB: Set("stos", Array.Empty<Operand>()); I.Size=(b&1)==0?8:osz; break;
            case 0xAC: case 0xAD: Set("lods", Array.Empty<Operand>()); I.Size=(b&1)==0?8:osz; break;
            case 0xAE: case 0xAF: Set("scas", Array.Empty<Operand>()); I.Size=(b&1)==0?8:osz; break;
            case 0xB0: case 0xB1: case 0xB2: case 0xB3: case 0xB4: case 0xB5: case 0xB6: case 0xB7:
                Set("mov", new[]{ Reg(b&7,8), Imm(U8(),8) }); break;
            case 0xB8: case 0xB9: case 0xBA: case 0xBB: case 0xBC: case 0xBD: case 0xBE: case 0xBF:
                Set("mov", new[]{ Reg(b&7,osz), Imm(Uv(),osz) }); break;
            // The shift count is always an 8-bit immediate, read after any displacement.
            case 0xC0: { var r=Rm(8); Set(SHF[Sub()], new[]{ r, Imm(U8(),8) }); break; }
            case 0xC1: { var r=Rm(osz); Set(SHF[Sub()], new[]{ r, Imm(U8(),8) }); break; }
            case 0xC2: Set("ret", new[]{ Imm(U16(),16) }); break;
            case 0xC3: Set("ret", Array.Empty<Operand>()); break;
            case 0xC4: case 0xC5:
            { var r=Rm(osz); if (r.Kind!="mem") throw new DecodeError("les reg"); Set(b==0xC4?"les":"lds",new[]{RegF(osz),r}); break; }
            case 0xC6: { var r=Rm(8); Set("mov", new[]{ r, Imm(U8(),8) }); break; }
            case 0xC7: { var r=Rm(osz); Set("mov", new[]{ r, Imm(Uv(),osz) }); break; }
            // Operands are the 16-bit frame size and then the 8-bit nesting level.
            case 0xC8: { int fr=U16(), lv=U8(); Set("enter",new[]{Imm(fr,16),Imm(lv,8)}); break; }
            case 0xC9: Set("leave", Array.Empty<Operand>()); break;
            case 0xCA: Set("retf",new[]{Imm(U16(),16)}); break;
            case 0xCB: Set("retf", Array.Empty<Operand>()); break;
            // The one-byte breakpoint is represented as int with immediate 3.
            case 0xCC: Set("int", new[]{Imm(3,8)}); break;
            case 0xCD: Set("int", new[]{Imm(U8(),8)}); break;
            case 0xCE: Set("into", Array.Empty<Operand>()); break;
            case 0xCF: Set("iret", Array.Empty<Operand>()); break;
            case 0xD0: { var r=Rm(8); Set(SHF[Sub()], new[]{ r, Imm(1,8) }); break; }
            case 0xD1: { var r=Rm(osz); Set(SHF[Sub()], new[]{ r, Imm(1,8) }); break; }
            // The count comes from cl, which is register 1 at size 8.
            case 0xD2: { var r=Rm(8); Set(SHF[Sub()], new[]{ r, Reg(1,8) }); break; }
            case 0xD3: { var r=Rm(osz); Set(SHF[Sub()], new[]{ r, Reg(1,8) }); break; }
            case 0xD4: Set("aam", new[]{Imm(U8(),8)}); break;
            case 0xD5: Set("aad", new[]{Imm(U8(),8)}); break;
            case 0xD7: Set("xlat", Array.Empty<Operand>()); break;
            case 0xD8: case 0xD9: case 0xDA: case 0xDB: case 0xDC: case 0xDD: case 0xDE: case 0xDF:
            {
                // Rm(0) consumes ModRM and any displacement. Register forms get no operand; the
                // interpreter works from Fop and ModRm. modrm is non-null here because Rm has just
                // read it.
                var r = Rm(0);
                Set("fpu", Array.Empty<Operand>());
                I.Fop = b; I.ModRm = modrm!.Value;
                if (r.Kind == "mem") I.Ops = new List<Operand>{ r };
                break;
            }
            case 0xE0: case 0xE1: case 0xE2: case 0xE3:
            { int r=S8(); Set(new[]{"loopne","loope","loop","jcxz"}[b-0xE0], new[]{Rel(r)}); break; }
            case 0xE4: case 0xE5: Set("in", new[]{Reg(0,b==0xE4?8:osz), Imm(U8(),8)}); break;
            case 0xE6: case 0xE7: Set("out", new[]{Imm(U8(),8), Reg(0,b==0xE6?8:osz)}); break;
            // Near call and jmp displacements have the operand size.
            case 0xE8: { long r=Uv(); Set("call", new[]{Rel(r)}); break; }
            case 0xE9: { long r=Uv(); Set("jmp", new[]{Rel(r)}); break; }
            case 0xEA: { long s=Uv(); int f=U16(); Set("jmpf",new[]{Far(f,s)}); break; }
            case 0xEB: { int r=S8(); Set("jmp", new[]{Rel(r)}); break; }
            // The port number comes from dx, which is register 2 at size 16.
            case 0xEC: case 0xED: Set("in", new[]{Reg(0,b==0xEC?8:osz), Reg(2,16)}); break;
            case 0xEE: case 0xEF: Set("out", new[]{Reg(2,16), Reg(0,b==0xEE?8:osz)}); break;
            case 0xF4: Set("hlt", Array.Empty<Operand>()); break;
            case 0xF5: Set("cmc", Array.Empty<Operand>()); break;
            case 0xF6: case 0xF7:
            {
                int size=b==0xF6?8:osz; var r=Rm(size); int sub=Sub();
                // Sub-ops 0 and 1 both decode as test, with the immediate read after Rm's
                // displacement.
                if (sub < 2) Set("test", new[]{ r, Imm(size==8?U8():Uv(), size) });
                else Set(new[]{"","","not","neg","mul","imul","div","idiv"}[sub], new[]{ r });
                break;
            }
            case 0xF8: Set("clc", Array.Empty<Operand>()); break;
            case 0xF9: Set("stc", Array.Empty<Operand>()); break;
            case 0xFA: Set("cli", Array.Empty<Operand>()); break;
            case 0xFB: Set("sti", Array.Empty<Operand>()); break;
            case 0xFC: Set("cld", Array.Empty<Operand>()); break;
            case 0xFD: Set("std", Array.Empty<Operand>()); break;
            case 0xFE: { var r=Rm(8); int sub=Sub(); if (sub>1) throw new DecodeError($"FE /{sub}"); Set(sub==0?"inc":"dec",new[]{r}); break; }
            case 0xFF:
            {
                // Sub is read before Rm so the memory size can depend on it. Sub-ops 3 and 5 load
                // a 32-bit (16:16) or 48-bit (16:32) pointer from memory.
                int sub=Sub();
                if (sub==7) throw new DecodeError("FF /7");
                Operand r;
                if (sub==3 || sub==5) { r = Rm(osz==16?32:48); if (r.Kind!="mem") throw new DecodeError("far indirect reg"); }
                else r = Rm(osz);
                // The table covers sub-ops 0–6, since 7 was rejected above.
                Set(new[]{"inc","dec","calli","callfi","jmpi","jmpfi","push"}[sub], new[]{ r }); break;
            }
            case 0x0F:
            {
                // Second opcode byte of the 0F map.
                int b2 = U8();
                switch (b2)
                {
                    case 0x00: { var r=Rm(16); int sub=Sub(); if (sub!=4 && sub!=5) throw new DecodeError($"0F00 /{sub}"); Set(sub==4?"verr":"verw",new[]{r}); break; }
                    case 0x02: case 0x03: { var r=Rm(16); Set(b2==2?"lar":"lsl", new[]{RegF(osz), r}); break; }
                    case 0x80: case 0x81: case 0x82: case 0x83: case 0x84: case 0x85: case 0x86: case 0x87:
                    case 0x88: case 0x89: case 0x8A: case 0x8B: case 0x8C: case 0x8D: case 0x8E: case 0x8F:
                    { long r=Uv(); Set("j"+CC[b2&15], new[]{Rel(r)}); break; }
                    case 0x90: case 0x91: case 0x92: case 0x93: case 0x94: case 0x95: case 0x96: case 0x97:
                    case 0x98: case 0x99: case 0x9A: case 0x9B: case 0x9C: case 0x9D: case 0x9E: case 0x9F:
                    { var r=Rm(8); Set("set"+CC[b2&15], new[]{r}); break; }
                    // SReg indices 4 and 5 are fs and gs.
                    case 0xA0: Set("push", new[]{SReg(4)}); break;
                    case 0xA1: Set("pop", new[]{SReg(4)}); break;
                    case 0xA8: Set("push", new[]{SReg(5)}); break;
                    case 0xA9: Set("pop", new[]{SReg(5)}); break;
                    case 0xA4: case 0xAC:
                    { var r=Rm(osz); var rg=RegF(osz); Set(b2==0xA4?"shld":"shrd", new[]{r,rg,Imm(U8(),8)}); break; }
                    case 0xA5: case 0xAD:
                    { var r=Rm(osz); var rg=RegF(osz); Set(b2==0xA5?"shld":"shrd", new[]{r,rg,Reg(1,8)}); break; }
                    case 0xAF: { var r=Rm(osz); Set("imul2",new[]{RegF(osz), r}); break; }
                    case 0xB6: case 0xBE:
                    { var r=Rm(8); var rg=RegF(osz); Set(b2==0xB6?"movzx":"movsx", new[]{rg,r}); break; }
                    case 0xB7: case 0xBF:
                    { var r=Rm(16); var rg=RegF(osz); Set(b2==0xB7?"movzx":"movsx", new[]{rg,r}); break; }
                    case 0xA3: case 0xAB: case 0xB3: case 0xBB:
                    { var r=Rm(osz); Set(b2==0xA3?"bt":b2==0xAB?"bts":b2==0xB3?"btr":"btc", new[]{r, RegF(osz)}); break; }
                    case 0xBA:
                    { var r=Rm(osz); int sub=Sub(); if (sub<4) throw new DecodeError("0FBA"); Set(new[]{"bt","bts","btr","btc"}[sub-4], new[]{r, Imm(U8(),8)}); break; }
                    case 0xBC: case 0xBD: { var r=Rm(osz); Set(b2==0xBC?"bsf":"bsr",new[]{RegF(osz),r}); break; }
                    case 0xB2: case 0xB4: case 0xB5:
                    { var r=Rm(osz); Set(b2==0xB2?"lss":b2==0xB4?"lfs":"lgs", new[]{RegF(osz),r}); break; }
                    default: throw new DecodeError($"0F {b2:X2}");
                }
                break;
            }
            // Unlisted opcodes, such as 0x62, 0x63, 0xD6 and 0xF1, end decoding with an error.
            default: throw new DecodeError($"opcode {b:X2}");
        }
        emit:
        I.SizeBytes = p - ip; I.Next = p & 0xFFFF;
        return I;
    }
}
