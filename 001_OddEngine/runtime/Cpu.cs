// The x86 state the generated code runs on: registers, flags, memory by selector, the stack,
// and the ALU and string helpers with the flag results the x86 gives.

using System;

namespace Recomp;

public static class Cpu
{
    // ---------- registers ----------

    static uint A, B, C, D, SI, DI, BP, SP;
    /// <summary>
    /// The five segment registers. Their setters below keep only the low 16 bits, so a selector
    /// read back never has bits above bit 15.
    /// </summary>
    static uint ES, SS, DS, FS, GS;

    /// <summary>
    /// The 32-bit registers read and write their backing fields directly. The 16- and 8-bit views
    /// below share these same fields, so writing ax changes eax.
    /// </summary>
    public static uint eax { get => A; set => A = value; }
    public static uint ebx { get => B; set => B = value; }
    public static uint ecx { get => C; set => C = value; }
    public static uint edx { get => D; set => D = value; }
    public static uint esi { get => SI; set => SI = value; }
    public static uint edi { get => DI; set => DI = value; }
    public static uint ebp { get => BP; set => BP = value; }
    public static uint esp { get => SP; set => SP = value; }

    /// <summary>
    /// Each 16-bit view reads the low half of its register, and a write replaces only that half:
    /// with eax = 0x12345678, setting ax to 0xABCD gives 0x1234ABCD.
    /// </summary>
    public static uint ax { get => A & 0xFFFF; set => A = Lo16(A, value); }
    public static uint bx { get => B & 0xFFFF; set => B = Lo16(B, value); }
    public static uint cx { get => C & 0xFFFF; set => C = Lo16(C, value); }
    public static uint dx { get => D & 0xFFFF; set => D = Lo16(D, value); }
    public static uint si { get => SI & 0xFFFF; set => SI = Lo16(SI, value); }
    public static uint di { get => DI & 0xFFFF; set => DI = Lo16(DI, value); }
    public static uint bp { get => BP & 0xFFFF; set => BP = Lo16(BP, value); }
    public static uint sp { get => SP & 0xFFFF; set => SP = Lo16(SP, value); }

    /// <summary>
    /// Each low-byte view writes through Lo8, so only bits 0-7 of the register change and bits 8-31
    /// are kept.
    /// </summary>
    public static uint al { get => A & 0xFF; set => A = Lo8(A, value); }
    public static uint bl { get => B & 0xFF; set => B = Lo8(B, value); }
    public static uint cl { get => C & 0xFF; set => C = Lo8(C, value); }
    public static uint dl { get => D & 0xFF; set => D = Lo8(D, value); }
    /// <summary>
    /// The high-byte views read bits 8-15. A write goes through Hi8: with A = 0x12345678, setting
    /// ah to 0xAB gives 0x1234AB78.
    /// </summary>
    public static uint ah { get => A >> 8 & 0xFF; set => A = Hi8(A, value); }
    public static uint bh { get => B >> 8 & 0xFF; set => B = Hi8(B, value); }
    public static uint ch { get => C >> 8 & 0xFF; set => C = Hi8(C, value); }
    public static uint dh { get => D >> 8 & 0xFF; set => D = Hi8(D, value); }

    /// <summary>
    /// A segment register write drops every bit above 15, so a 32-bit value pushed or popped lands
    /// as a 16-bit selector.
    /// </summary>
    public static uint es { get => ES; set => ES = value & 0xFFFF; }
    public static uint ss { get => SS; set => SS = value & 0xFFFF; }
    public static uint ds { get => DS; set => DS = value & 0xFFFF; }
    public static uint fs { get => FS; set => FS = value & 0xFFFF; }
    public static uint gs { get => GS; set => GS = value & 0xFFFF; }

    /// <summary>
    /// Lo16, Lo8 and Hi8 merge a value's low bits into one field of the register and leave the rest
    /// of the register's bits as they were.
    /// </summary>
    static uint Lo16(uint r, uint v) => (r & 0xFFFF0000u) | (v & 0xFFFF);
    static uint Lo8(uint r, uint v) => (r & 0xFFFFFF00u) | (v & 0xFF);
    static uint Hi8(uint r, uint v) => (r & 0xFFFF00FFu) | (v & 0xFF) << 8;

    /// <summary>
    /// The ALU helpers below set these flags as results. adc, sbb and rcl/rcr also read cf. The
    /// string operations read df for their direction.
    /// </summary>
    public static bool cf, zf, sf, of, pf, df;
    /// <summary>
    /// af is private: only the arithmetic and BCD helpers, getflags and setflags touch it.
    /// </summary>
    static bool af;

    /// <summary>The return address the last return popped: (selector &lt;&lt; 16) | offset.</summary>
    public static uint ra;

    // ---------- memory ----------

    /// <summary>One flat memory; each selector's descriptor gives its base in it.</summary>
    public static byte[] Mem = new byte[0];
    /// <summary>
    /// Base is indexed by selector &gt;&gt; 3, and its 8192 slots cover every 16-bit selector. The
    /// low three selector bits do not pick a slot: 0x87 and 0x80 both use slot 16.
    /// </summary>
    static readonly uint[] Base = new uint[8192];
    /// <summary>
    /// Rights stays 0 until Describe fills it, so Present is false for any selector that was never
    /// described.
    /// </summary>
    static readonly byte[] Rights = new byte[8192];

    /// <summary>Gives the selector a descriptor: its base in Mem and its access rights byte.</summary>
    public static void Describe(uint sel, uint at, byte rights) { Base[sel >> 3] = at; Rights[sel >> 3] = rights; }

    /// <summary>
    /// Bit 7 (0x80) of the access rights byte is the x86 descriptor's present bit.
    /// </summary>
    public static bool Present(uint sel) => (Rights[(sel & 0xFFFF) >> 3] & 0x80) != 0;
    public static uint RightsOf(uint sel) => Rights[(sel & 0xFFFF) >> 3];

    /// <summary>The linear address of sel:off; the offset wraps at 64K.</summary>
    public static uint lin(uint sel, uint off)
    {
        // Every memory access comes through here. A selector that is not present stops the game,
        // and the offset is cut to 16 bits, so an offset of 0x1FFFF reaches offset FFFF.
        if (!Present(sel)) throw new GameError($"memory access through selector {sel:X4} at offset {off & 0xFFFF:X4}");
        return Base[(sel & 0xFFFF) >> 3] + (off & 0xFFFF);
    }

    public static uint r8(uint sel, uint off) => Mem[lin(sel, off)];
    /// <summary>
    /// The value is little-endian: bytes 0x34 then 0x12 read as 0x1234.
    /// </summary>
    public static uint r16(uint sel, uint off) { uint l = lin(sel, off); return (uint)(Mem[l] | Mem[l + 1] << 8); }
    /// <summary>
    /// A 32-bit value is read as two 16-bit halves, each masked by lin on its own. A read at offset
    /// FFFE takes its high word from offset 0 of the same segment.
    /// </summary>
    public static uint r32(uint sel, uint off) => r16(sel, off) | r16(sel, off + 2) << 16;
    public static void w8(uint sel, uint off, uint v) => Mem[lin(sel, off)] = (byte)v;
    public static void w16(uint sel, uint off, uint v) { uint l = lin(sel, off); Mem[l] = (byte)v; Mem[l + 1] = (byte)(v >> 8); }
    /// <summary>
    /// A write is split the same way as r32: the low word goes to off and the high word to off + 2.
    /// </summary>
    public static void w32(uint sel, uint off, uint v) { w16(sel, off, v); w16(sel, off + 2, v >> 16); }

    // ---------- stack ----------

    public static void push16(uint v) { sp = sp - 2; w16(ss, sp, v); }
    /// <summary>
    /// Pushes and pops move only sp, the low 16 bits of esp. With sp at 0, push32 writes at FFFC
    /// and the high half of esp is kept.
    /// </summary>
    public static void push32(uint v) { sp = sp - 4; w32(ss, sp, v); }
    /// <summary>
    /// A pop reads at ss:sp first and only then moves sp up.
    /// </summary>
    public static uint pop16() { uint v = r16(ss, sp); sp = sp + 2; return v; }
    public static uint pop32() { uint v = r32(ss, sp); sp = sp + 4; return v; }

    // ---------- ALU ----------

    static uint Mask(int bits) => bits == 32 ? 0xFFFFFFFFu : (1u << bits) - 1;
    /// <summary>
    /// Sign is the top bit of the width, such as 0x80 for 8 bits. Mask special-cases 32 because C#
    /// takes a uint shift count mod 32, so 1u &lt;&lt; 32 would be 1 and the mask would come out 0.
    /// </summary>
    static uint Sign(int bits) => 1u << (bits - 1);

    /// <summary>Sets zf, sf and pf (parity of the low byte) from a result.</summary>
    static uint Szp(uint r, int bits)
    {
        // The result is cut to the operation's width before the flags are read. So an 8-bit add
        // that carries into bit 8 still gives zf from the low byte.
        r &= Mask(bits);
        zf = r == 0; sf = (r & Sign(bits)) != 0;
        // pf is set when the low byte has an even number of one bits. For 0x03 that is two bits,
        // so pf is set.
        pf = (System.Numerics.BitOperations.PopCount(r & 0xFF) & 1) == 0;
        return r;
    }

    static uint Add(uint a, uint b, uint c, int bits)
    {
        uint m = Mask(bits); a &= m; b &= m;
        // The sum is taken in 64 bits so the carry out of any width shows. add8(0x7F, 1) gives
        // 0x80 with cf clear, and of and af set.
        ulong full = (ulong)a + b + c;
        uint r = (uint)full & m;
        // of is set when the result's sign differs from the signs of both operands. af is the
        // carry out of bit 3.
        cf = full > m; of = ((a ^ r) & (b ^ r) & Sign(bits)) != 0; af = ((a ^ b ^ r) & 0x10) != 0;
        return Szp(r, bits);
    }

    static uint Sub(uint a, uint b, uint c, int bits)
    {
        uint m = Mask(bits); a &= m; b &= m;
        // The subtraction wraps and is then masked. cf is a borrow, set when b plus the carry-in
        // exceeds a. sub8(0, 1) gives 0xFF with cf and sf set and of clear.
        uint r = (a - b - c) & m;
        cf = (ulong)b + c > a; of = ((a ^ b) & (a ^ r) & Sign(bits)) != 0; af = ((a ^ b ^ r) & 0x10) != 0;
        return Szp(r, bits);
    }

    /// <summary>
    /// The logic operations clear cf and of, leave af as it was, and take zf, sf and pf from the
    /// result.
    /// </summary>
    static uint Logic(uint r, int bits) { cf = of = false; return Szp(r, bits); }

    /// <summary>
    /// adc and sbb read cf as the carry-in before Add or Sub overwrites it, so chaining add32 then
    /// adc32 builds a 64-bit add.
    /// </summary>
    public static uint add8(uint a, uint b) => Add(a, b, 0, 8);
    public static uint add16(uint a, uint b) => Add(a, b, 0, 16);
    public static uint add32(uint a, uint b) => Add(a, b, 0, 32);
    public static uint adc8(uint a, uint b) => Add(a, b, cf ? 1u : 0, 8);
    public static uint adc16(uint a, uint b) => Add(a, b, cf ? 1u : 0, 16);
    public static uint adc32(uint a, uint b) => Add(a, b, cf ? 1u : 0, 32);
    public static uint sub8(uint a, uint b) => Sub(a, b, 0, 8);
    public static uint sub16(uint a, uint b) => Sub(a, b, 0, 16);
    public static uint sub32(uint a, uint b) => Sub(a, b, 0, 32);
    public static uint sbb8(uint a, uint b) => Sub(a, b, cf ? 1u : 0, 8);
    public static uint sbb16(uint a, uint b) => Sub(a, b, cf ? 1u : 0, 16);
    public static uint sbb32(uint a, uint b) => Sub(a, b, cf ? 1u : 0, 32);
    public static uint and8(uint a, uint b) => Logic(a & b, 8);
    public static uint and16(uint a, uint b) => Logic(a & b, 16);
    public static uint and32(uint a, uint b) => Logic(a & b, 32);
    public static uint or8(uint a, uint b) => Logic(a | b, 8);
    public static uint or16(uint a, uint b) => Logic(a | b, 16);
    public static uint or32(uint a, uint b) => Logic(a | b, 32);
    public static uint xor8(uint a, uint b) => Logic(a ^ b, 8);
    public static uint xor16(uint a, uint b) => Logic(a ^ b, 16);
    public static uint xor32(uint a, uint b) => Logic(a ^ b, 32);

    // inc and dec leave cf as it was.
    static uint IncDec(uint a, bool inc, int bits) { bool c = cf; uint r = inc ? Add(a, 1, 0, bits) : Sub(a, 1, 0, bits); cf = c; return r; }
    /// <summary>
    /// inc and dec still set of, af, zf, sf and pf. inc8(0xFF) gives 0 with zf set and cf
    /// unchanged.
    /// </summary>
    public static uint inc8(uint a) => IncDec(a, true, 8);
    public static uint inc16(uint a) => IncDec(a, true, 16);
    public static uint inc32(uint a) => IncDec(a, true, 32);
    public static uint dec8(uint a) => IncDec(a, false, 8);
    public static uint dec16(uint a) => IncDec(a, false, 16);
    public static uint dec32(uint a) => IncDec(a, false, 32);
    /// <summary>
    /// neg is 0 - a, so cf is set for any nonzero a. neg8(0x80) gives 0x80 with of set.
    /// </summary>
    public static uint neg8(uint a) => Sub(0, a, 0, 8);
    public static uint neg16(uint a) => Sub(0, a, 0, 16);
    public static uint neg32(uint a) => Sub(0, a, 0, 32);

    /// <summary>
    /// The casts sign-extend the low 8 or 16 bits and ignore the bits above: sx8(0x180) gives
    /// 0xFFFFFF80.
    /// </summary>
    public static uint sx8(uint x) => (uint)(sbyte)x;
    public static uint sx16(uint x) => (uint)(short)x;

    // mul and imul set cf and of when the high half carries part of the result.
    public static void mul8(uint x) { ax = al * (x & 0xFF); cf = of = ah != 0; }
    /// <summary>
    /// The 32-bit product is split: the low half goes to ax and the high half to dx. ax = 0x1000
    /// times 0x10 gives dx = 1 and ax = 0, with cf and of set.
    /// </summary>
    public static void mul16(uint x) { uint r = ax * (x & 0xFFFF); ax = r; dx = r >> 16; cf = of = dx != 0; }
    public static void mul32(uint x) { ulong r = (ulong)eax * x; eax = (uint)r; edx = (uint)(r >> 32); cf = of = edx != 0; }
    /// <summary>
    /// cf and of are set when the signed product does not fit the operand width. al = 0x80 (-128)
    /// times 0xFF (-1) gives 128, so ax is 0x0080 and cf is set.
    /// </summary>
    public static void imul8(uint x) { int r = (sbyte)al * (sbyte)x; ax = (uint)r; cf = of = r != (sbyte)r; }
    /// <summary>
    /// (uint)r &gt;&gt; 16 takes the high half of the 32-bit pattern, so a negative product gives
    /// dx = 0xFFFF.
    /// </summary>
    public static void imul16(uint x) { int r = (short)ax * (short)x; ax = (uint)r; dx = (uint)r >> 16; cf = of = r != (short)r; }
    public static void imul32(uint x) { long r = (long)(int)eax * (int)x; eax = (uint)r; edx = (uint)(r >> 32); cf = of = r != (int)r; }
    /// <summary>
    /// The two-operand forms return the truncated product and leave ax and dx unchanged.
    /// </summary>
    public static uint imul16_2(uint a, uint b) { int r = (short)a * (short)b; cf = of = r != (short)r; return (uint)r & 0xFFFF; }
    public static uint imul32_2(uint a, uint b) { long r = (long)(int)a * (int)b; cf = of = r != (int)r; return (uint)r; }

    /// <summary>
    /// Any divide error becomes a GameError, which ends the run.
    /// </summary>
    static GameError DivideError() => new("divide error");
    public static void div8(uint x)
    {
        x &= 0xFF; if (x == 0) throw DivideError();
        // The quotient must fit the 8-bit al: ax = 0x1000 divided by 0x10 gives 0x100, which
        // throws.
        uint q = ax / x; if (q > 0xFF) throw DivideError();
        uint r = ax % x; al = q; ah = r;
    }
    public static void div16(uint x)
    {
        x &= 0xFFFF; if (x == 0) throw DivideError();
        // The dividend is dx:ax. The remainder goes to dx and the quotient to ax.
        uint n = dx << 16 | ax, q = n / x; if (q > 0xFFFF) throw DivideError();
        dx = n % x; ax = q;
    }
    public static void div32(uint x)
    {
        if (x == 0) throw DivideError();
        // edx:eax is divided as an unsigned 64-bit value, and the quotient must fit 32 bits.
        ulong n = (ulong)edx << 32 | eax, q = n / x; if (q > 0xFFFFFFFF) throw DivideError();
        edx = (uint)(n % x); eax = (uint)q;
    }
    public static void idiv8(uint x)
    {
        int d = (sbyte)x; if (d == 0) throw DivideError();
        // C# division truncates toward zero, and the remainder takes the dividend's sign. ax =
        // 0xFFF9 (-7) divided by 2 gives al = 0xFD (-3) and ah = 0xFF (-1). -128 / -1 throws
        // because 128 does not fit an sbyte.
        int n = (short)ax, q = n / d; if (q != (sbyte)q) throw DivideError();
        ah = (uint)(n % d); al = (uint)q;
    }
    public static void idiv16(uint x)
    {
        int d = (short)x; if (d == 0) throw DivideError();
        // dx:ax is rebuilt as a signed 32-bit dividend before dividing.
        long n = (int)(dx << 16 | ax), q = n / d; if (q != (short)q) throw DivideError();
        dx = (uint)(n % d); ax = (uint)q;
    }
    public static void idiv32(uint x)
    {
        long d = (int)x; if (d == 0) throw DivideError();
        // Int128 lets the lowest long divided by -1 come out as 2^63 and then fail the range
        // check, instead of overflowing a long.
        Int128 n = (long)((ulong)edx << 32 | eax), q = n / d; if (q != (int)q) throw DivideError();
        edx = (uint)(n % d); eax = (uint)q;
    }

    // ---------- shifts and rotates ----------

    // The count is masked to 5 bits; a count of 0 changes no flag.
    static uint Shift(int kind, uint a, uint count, int bits)
    {
        // The count is masked to 5 bits, as on x86. For 8- and 16-bit shifts the count can
        // therefore exceed the width.
        int n = (int)(count & 0x1F);
        uint m = Mask(bits), s = Sign(bits);
        a &= m;
        // A zero count returns the masked value and leaves every flag as it was.
        if (n == 0) return a;
        uint r;
        switch (kind)
        {
            case 0: // rol
                // rol8(0x81, 1) gives 0x03. cf takes the bit rotated into bit 0, and of is cf xor
                // the new top bit, which is set here.
                n %= bits; r = (a << n | a >> (bits - n)) & m;
                cf = (r & 1) != 0; of = ((r & s) != 0) != cf; return r;
            case 1: // ror
                n %= bits; r = (a >> n | a << (bits - n)) & m;
                // For ror, cf is the new top bit and of is the xor of the two highest result bits.
                cf = (r & s) != 0; of = ((r ^ r << 1) & s) != 0; return r;
            case 2: // rcl
            case 3: // rcr
                // rcl and rcr rotate through cf, so the cycle is bits + 1 long. The loop moves one
                // bit per step, passing each bit through cf.
                n %= bits + 1;
                r = a;
                for (int i = 0; i < n; i++)
                {
                    bool c = cf;
                    if (kind == 2) { cf = (r & s) != 0; r = (r << 1 | (c ? 1u : 0)) & m; }
                    else { cf = (r & 1) != 0; r = r >> 1 | (c ? s : 0); }
                }
                // of is computed after the loop from the final result and cf.
                of = kind == 2 ? ((r & s) != 0) != cf : ((r ^ r << 1) & s) != 0;
                return r;
            case 4: // shl
                // cf is the last bit shifted out, bit (bits - n) of a. shl8(0x81, 1) gives 0x02
                // with cf and of set. A count above the width leaves cf clear.
                cf = n <= bits && (a >> (bits - n) & 1) != 0;
                // A count equal to or above the width gives 0.
                r = n >= bits ? 0 : (a << n) & m;
                of = ((r & s) != 0) != cf; return Szp(r, bits);
            case 5: // shr
                // cf is bit n - 1 of a, and of is a's original top bit. shr8(0x81, 1) gives 0x40
                // with cf and of set.
                cf = n <= bits && (a >> (n - 1) & 1) != 0;
                r = n >= bits ? 0 : a >> n;
                of = (a & s) != 0; return Szp(r, bits);
            default: // sar
                // The value is sign-extended into a long, so right shifts fill with the sign.
                // sar8(0x80, 10) gives 0xFF with cf set.
                long v = bits == 8 ? (sbyte)a : bits == 16 ? (short)a : (int)a;
                cf = (v >> Math.Min(n - 1, 63) & 1) != 0;
                of = false; return Szp((uint)(v >> n), bits);
        }
    }
    public static uint rol8(uint a, uint n) => Shift(0, a, n, 8);
    public static uint rol16(uint a, uint n) => Shift(0, a, n, 16);
    public static uint rol32(uint a, uint n) => Shift(0, a, n, 32);
    public static uint ror8(uint a, uint n) => Shift(1, a, n, 8);
    public static uint ror16(uint a, uint n) => Shift(1, a, n, 16);
    public static uint ror32(uint a, uint n) => Shift(1, a, n, 32);
    public static uint rcl8(uint a, uint n) => Shift(2, a, n, 8);
    public static uint rcl16(uint a, uint n) => Shift(2, a, n, 16);
    public static uint rcl32(uint a, uint n) => Shift(2, a, n, 32);
    public static uint rcr8(uint a, uint n) => Shift(3, a, n, 8);
    public static uint rcr16(uint a, uint n) => Shift(3, a, n, 16);
    public static uint rcr32(uint a, uint n) => Shift(3, a, n, 32);
    public static uint shl8(uint a, uint n) => Shift(4, a, n, 8);
    public static uint shl16(uint a, uint n) => Shift(4, a, n, 16);
    public static uint shl32(uint a, uint n) => Shift(4, a, n, 32);
    public static uint shr8(uint a, uint n) => Shift(5, a, n, 8);
    public static uint shr16(uint a, uint n) => Shift(5, a, n, 16);
    public static uint shr32(uint a, uint n) => Shift(5, a, n, 32);
    public static uint sar8(uint a, uint n) => Shift(6, a, n, 8);
    public static uint sar16(uint a, uint n) => Shift(6, a, n, 16);
    public static uint sar32(uint a, uint n) => Shift(6, a, n, 32);

    // Double shifts: the bits shifted in come from b.
    static uint DoubleShift(bool left, uint a, uint b, uint count, int bits)
    {
        int n = (int)(count & 0x1F);
        uint m = Mask(bits);
        a &= m; b &= m;
        // A zero count, or one above the width, returns a and leaves every flag unchanged.
        if (n == 0 || n > bits) return a;
        ulong r;
        // A ulong is used so a count equal to 32 is not masked to 0 as a uint shift would be.
        // shld16(0x1234, 0xABCD, 4) gives 0x234A with cf set and of clear.
        if (left) { cf = (a >> (bits - n) & 1) != 0; r = ((ulong)a << n | (ulong)b >> (bits - n)) & m; }
        else { cf = (a >> (n - 1) & 1) != 0; r = ((ulong)a >> n | (ulong)b << (bits - n)) & m; }
        // of is set when the shift changed the top bit.
        of = (((uint)r ^ a) & Sign(bits)) != 0;
        return Szp((uint)r, bits);
    }
    public static uint shld16(uint a, uint b, uint n) => DoubleShift(true, a, b, n, 16);
    public static uint shld32(uint a, uint b, uint n) => DoubleShift(true, a, b, n, 32);
    public static uint shrd16(uint a, uint b, uint n) => DoubleShift(false, a, b, n, 16);
    public static uint shrd32(uint a, uint b, uint n) => DoubleShift(false, a, b, n, 32);

    /// <summary>
    /// The bit index is taken modulo size: bt(0x10, 36, 32) tests bit 4, so cf is set.
    /// </summary>
    public static void bt(uint a, uint bit, int size) => cf = (a >> (int)(bit % (uint)size) & 1) != 0;

    // ---------- flags ----------

    public static uint getflags() =>
        (cf ? 1u : 0) | 2 | (pf ? 4u : 0) | (af ? 0x10u : 0) | (zf ? 0x40u : 0) | (sf ? 0x80u : 0)
        | 0x200 | (df ? 0x400u : 0) | (of ? 0x800u : 0);

    /// <summary>
    /// getflags always reports bits 1 and 9 set. setflags reads back only the seven modeled flags,
    /// so other bits of a popped value are dropped.
    /// </summary>
    public static void setflags(uint v)
    {
        cf = (v & 1) != 0; pf = (v & 4) != 0; af = (v & 0x10) != 0; zf = (v & 0x40) != 0;
        sf = (v & 0x80) != 0; df = (v & 0x400) != 0; of = (v & 0x800) != 0;
    }

    /// <summary>
    /// ah receives sf, zf, af, pf and cf, with bit 1 set.
    /// </summary>
    public static void lahf() => ah = getflags() & 0xFF;
    /// <summary>
    /// 0xD5 keeps sf, zf, af, pf and cf from ah. df and of come back unchanged from the high byte.
    /// </summary>
    public static void sahf() => setflags((getflags() & 0xFF00) | (ah & 0xD5));

    public static void pusha()
    {
        // sp is captured before the first push, so the stored value is sp as it was before pusha.
        uint s = sp;
        push16(ax); push16(cx); push16(dx); push16(bx); push16(s); push16(bp); push16(si); push16(di);
    }

    public static void popa()
    {
        // Registers are popped in reverse order. The saved sp is skipped by adding 2 rather than
        // loaded.
        di = pop16(); si = pop16(); bp = pop16(); sp = sp + 2;
        bx = pop16(); dx = pop16(); cx = pop16(); ax = pop16();
    }

    // ---------- BCD adjusts ----------

    public static void daa()
    {
        // The original al and cf are kept because the first step changes al and af. For al = 0x9A,
        // the steps give 0xA0, then 0x00 with cf and zf set.
        uint old = al; bool c = cf;
        if ((al & 0xF) > 9 || af) { al = al + 6; af = true; } else af = false;
        if (old > 0x99 || c) { al = al + 0x60; cf = true; } else cf = false;
        Szp(al, 8);
    }

    public static void das()
    {
        uint old = al; bool c = cf;
        // cf records the borrow of the low-digit step when al < 6. The high-digit test uses the
        // original al and cf.
        if ((al & 0xF) > 9 || af) { cf = c || al < 6; al = al - 6; af = true; } else { af = false; cf = false; }
        if (old > 0x99 || c) { al = al - 0x60; cf = true; }
        Szp(al, 8);
    }

    public static void aaa()
    {
        // Adding 0x106 adds 6 to al and 1 to ah in one step. al = 0x0B with ah = 0 ends as ah = 1
        // and al = 1.
        if ((al & 0xF) > 9 || af) { ax = ax + 0x106; af = cf = true; } else af = cf = false;
        al = al & 0xF;
    }

    public static void aas()
    {
        // ax - 6 borrows from ah when al < 6, and ah then drops by one more. ax = 0x050F ends as
        // ah = 4 and al = 9.
        if ((al & 0xF) > 9 || af) { ax = ax - 6; ah = ah - 1; af = cf = true; } else af = cf = false;
        al = al & 0xF;
    }

    public static void aam(uint x)
    {
        if ((x & 0xFF) == 0) throw DivideError();
        // al is split into digits of base x. al = 0x2F (47) with base 10 gives ah = 4 and al = 7.
        // A base of 0 throws a divide error.
        uint v = al; ah = v / (x & 0xFF); al = Szp(v % (x & 0xFF), 8);
    }

    /// <summary>
    /// ah = 4 and al = 7 with base 10 give al = 0x2F and ah = 0. Szp cuts the sum to 8 bits.
    /// </summary>
    public static void aad(uint x) { al = Szp(al + ah * (x & 0xFF), 8); ah = 0; }

    // ---------- string ops ----------

    static uint Step(int size) => df ? (uint)-(size / 8) : (uint)(size / 8);

    /// <summary>
    /// Any size other than 8 or 16 is handled as 32.
    /// </summary>
    static uint Read(uint sel, uint off, int size) => size == 8 ? r8(sel, off) : size == 16 ? r16(sel, off) : r32(sel, off);
    static void Write(uint sel, uint off, uint v, int size)
    {
        if (size == 8) w8(sel, off, v); else if (size == 16) w16(sel, off, v); else w32(sel, off, v);
    }
    /// <summary>
    /// The accumulator view matching the width: al, ax or eax.
    /// </summary>
    static uint Acc(int size) => size == 8 ? al : size == 16 ? ax : eax;

    /// <summary>
    /// The source segment is a parameter and the destination is always es:di. Both indexes step
    /// through the 16-bit views, so with df set si wraps from 0 to FFFF.
    /// </summary>
    static void Movs(uint seg, int size) { Write(es, di, Read(seg, si, size), size); si = si + Step(size); di = di + Step(size); }
    static void Lods(uint seg, int size)
    {
        uint v = Read(seg, si, size);
        // Only the accumulator of the given width changes, and the rest of eax is kept.
        if (size == 8) al = v; else if (size == 16) ax = v; else eax = v;
        si = si + Step(size);
    }
    /// <summary>
    /// The difference is taken only for its flags: source minus destination, with the result
    /// dropped.
    /// </summary>
    static void Cmps(uint seg, int size) { Sub(Read(seg, si, size), Read(es, di, size), 0, size); si = si + Step(size); di = di + Step(size); }
    static void Stos(int size) { Write(es, di, Acc(size), size); di = di + Step(size); }
    /// <summary>
    /// The flags come from the accumulator minus es:di, and only di moves.
    /// </summary>
    static void Scas(int size) { Sub(Acc(size), Read(es, di, size), 0, size); di = di + Step(size); }

    /// <summary>
    /// Each call handles one element. cx is neither read nor counted down here.
    /// </summary>
    public static void movs8(uint seg) => Movs(seg, 8);
    public static void movs16(uint seg) => Movs(seg, 16);
    public static void movs32(uint seg) => Movs(seg, 32);
    public static void lods8(uint seg) => Lods(seg, 8);
    public static void lods16(uint seg) => Lods(seg, 16);
    public static void lods32(uint seg) => Lods(seg, 32);
    public static void cmps8(uint seg) => Cmps(seg, 8);
    public static void cmps16(uint seg) => Cmps(seg, 16);
    public static void cmps32(uint seg) => Cmps(seg, 32);
    public static void stos8() => Stos(8);
    public static void stos16() => Stos(16);
    public static void stos32() => Stos(32);
    public static void scas8() => Scas(8);
    public static void scas16() => Scas(16);
    public static void scas32() => Scas(32);
}
