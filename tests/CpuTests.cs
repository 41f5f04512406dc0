/*
 * Checks the static helpers of Recomp.Cpu, Prog and Fpu against x86 and x87 results: flags after
 * arithmetic, shifts, multiply and divide, 16-bit offset wrap, string moves, traps on bad jumps
 * and interrupts, BCD adjust, and FPU edge cases. The static constructor sizes Mem and describes
 * two selectors. Each test then sets registers and memory directly and reads them back, so all the
 * tests share that state.
 */
using Recomp;
using Xunit;
using static Recomp.Cpu;

namespace Tests;

/// <summary>The runtime helpers the generated code calls; they share static state, so one class runs them in turn.</summary>
[Collection("cpu")]
public class CpuTests
{
    /// <summary>
    /// Selector 11Fh gets base 10000h, which is what lin adds below. Selector 127h is never
    /// described.
    /// </summary>
    static CpuTests()
    {
        Mem = new byte[0x20004];
        Describe(0x10F, 0, 0xFA);
        Describe(0x11F, 0x10000, 0xF2);
    }

    [Fact]
    public void CompareFlagsDriveTheBranches()
    {
        // cmp 3, 5: below and less
        sub16(3, 5);
        // 3 − 5 borrows, so cf is set. FFFEh is negative with no signed overflow, so sf differs
        // from of, the jl condition.
        Assert.True(cf); Assert.False(zf); Assert.True(sf != of);
        // cmp 0x8000, 1: above (unsigned) but less (signed overflow)
        sub16(0x8000, 1);
        // 8000h − 1 = 7FFFh needs no borrow. A negative minus a positive gave a positive, so of is
        // set while sf is clear, and sf != of reads as signed less.
        Assert.False(cf); Assert.True(of); Assert.False(sf);
        // test dx, dx with a negative value sets sf for jns
        and16(0xFFFE, 0xFFFE);
        Assert.True(sf); Assert.False(zf); Assert.False(cf);
        // add carries out of 16 bits; inc leaves cf alone
        Assert.Equal(0u, add16(0xFFFF, 1));
        Assert.True(cf); Assert.True(zf);
        Assert.Equal(0x8000u, inc16(0x7FFF));
        // cf is still the carry left by add16 above. 7FFFh + 1 = 8000h crosses into the negatives,
        // which sets of.
        Assert.True(cf); Assert.True(of);
        // neg of a nonzero value sets cf
        Assert.Equal(0xFFFEu, neg16(2));
        Assert.True(cf);
    }

    [Fact]
    public void ShiftsMultipliesAndDivides()
    {
        Assert.Equal(0x0002u, shl16(0x8001, 1)); Assert.True(cf);
        // The sign bit is copied in, giving FFC0h. The last bit shifted out, bit 1, is 0, so cf is
        // clear.
        Assert.Equal(0xFFC0u, sar16(0xFF00, 2)); Assert.False(cf);
        Assert.Equal(0x4000u, shr16(0x8001, 1)); Assert.True(cf);
        Assert.Equal(0x0003u, rol16(0x8001, 1)); Assert.True(cf);
        Assert.Equal(0x3000u, imul16_2(0x100, 0x30)); Assert.False(cf);
        // 100h × 100h = 10000h does not fit in 16 bits, so of is set. 100h × 30h = 3000h above
        // fits and clears cf.
        imul16_2(0x100, 0x100); Assert.True(of);
        // dx:ax is the 32-bit dividend 100, and 100 / 7 gives quotient 14 in ax and remainder 2 in
        // dx.
        dx = 0; ax = 100; div16(7);
        Assert.Equal(14u, ax); Assert.Equal(2u, dx);
        Assert.Throws<GameError>(() => div16(0));
    }

    [Fact]
    public void OffsetsWrapAt64K()
    {
        ss = 0x11F; bp = 0x10;
        // bp + FFFEh = 1000Eh, and only the low 16 bits, 000Eh, are used as the offset.
        w16(ss, bp + 0xFFFEu, 0x1234);
        Assert.Equal(0x1234u, r16(ss, 0x0E));
        // 10001Eh is cut to offset 001Eh before the base 10000h is added.
        Assert.Equal(0x1001Eu, lin(ss, 0xFFFFFu + 0x1F));
        sp = 0x0000; push16(0xBEEF);
        Assert.Equal(0xFFFEu, sp);
        Assert.Equal(0xBEEFu, pop16());
        Assert.Equal(0u, sp);
        Assert.Throws<GameError>(() => r8(0x127, 0));
    }

    [Fact]
    public void StringOpsAndTraps()
    {
        ds = es = 0x11F; si = 0x100; di = 0x200; df = false;
        w16(ds, 0x100, 7); w16(ds, 0x102, 9);
        // With df clear, each movs16 copies a word from ds:si to es:di and steps di up by 2, so
        // the second copy puts 9 at 202h and leaves di at 204h.
        movs16(ds); movs16(ds);
        Assert.Equal(9u, r16(es, 0x202)); Assert.Equal(0x204u, di);
        var bad = Assert.Throws<GameError>(() => Prog.Bad(0x10F, 0x55, "jump into undecodable bytes"));
        Assert.Contains("010F:0055", bad.Message);
        ax = 0x4C07;
        Assert.Equal(7, Assert.Throws<GameExit>(() => Prog.Int(0x21)).Code);
        Assert.Contains("interrupt 10h", Assert.Throws<GameError>(() => Prog.Int(0x10)).Message);
        Assert.Contains("00AB", Assert.Throws<GameError>(() => Prog.CallNear(0x10F, 0xAB)).Message);
    }

    [Fact]
    public void BcdBorrowAndSignedDivideOverflow()
    {
        // das of 00h with AF set borrows: FAh, CF, AF, SF and PF set
        setflags(0x10); al = 0x00; das();
        // The mask D5h keeps SF, ZF, AF, PF and CF, and 95h is all of these but ZF. FAh has six
        // set bits, so parity is even.
        Assert.Equal(0xFAu, al); Assert.Equal(0x95u, getflags() & 0xD5);
        // 80000000h / −1 is +2^31, which no signed 16-bit quotient can hold.
        dx = 0x8000; ax = 0; Assert.Contains("divide error", Assert.Throws<GameError>(() => idiv16(0xFFFF)).Message);
        edx = 0x80000000; eax = 0; Assert.Contains("divide error", Assert.Throws<GameError>(() => idiv32(0xFFFFFFFF)).Message);
    }

    /// <summary>
    /// Load is fld qword (DD /0) at offset 400h of selector 11Fh, and Store is fstp qword (DD /3).
    /// The Ext pair use tword (DB /5, DB /7), and StatusWord is fnstsw ax.
    /// </summary>
    static uint FpuAt => lin(0x11F, 0x400);
    static void Load(double v) { BitConverter.GetBytes(v).CopyTo(Mem, FpuAt); Fpu.Mem(0xDD, 0x06, FpuAt); }
    static double Store() { Fpu.Mem(0xDD, 0x1E, FpuAt); return BitConverter.ToDouble(Mem, (int)FpuAt); }
    static void LoadExt(ushort se, ulong mant)
    {
        BitConverter.GetBytes(mant).CopyTo(Mem, FpuAt); BitConverter.GetBytes(se).CopyTo(Mem, FpuAt + 8);
        Fpu.Mem(0xDB, 0x2E, FpuAt);
    }
    static string StoreExt() { Fpu.Mem(0xDB, 0x3E, FpuAt); return $"{BitConverter.ToUInt16(Mem, (int)FpuAt + 8):X4}:{BitConverter.ToUInt64(Mem, (int)FpuAt):X16}"; }
    static uint StatusWord() { Fpu.Reg(0xDF, 0xE0); return ax; }

    [Fact]
    public void FpuEdgesGiveTheX87Results()
    {
        Fpu.Reg(0xDB, 0xE3);                                     // fninit
        Load(0.5); Load(3.0); Fpu.Reg(0xD9, 0xF8);               // fprem: quotient 6
        // Quotient 6 = 110b sets C0 (100h) and C3 (4000h). C1 and C2 are clear, so the reduction
        // is complete. TOP = 6 after two pushes gives 3000h.
        Assert.Equal(0x7100u, StatusWord());
        Assert.Equal(0.0, Store()); Store();
        Load(9223372036854775808.0); Fpu.Mem(0xDF, 0x3E, FpuAt); // fistp m64 of 2^63
        Assert.Equal(0x8000000000000000UL, BitConverter.ToUInt64(Mem, (int)FpuAt));
        Load(double.PositiveInfinity); Assert.Equal("7FFF:8000000000000000", StoreExt());
        // Epsilon is 2^-1074. Normalized, its extended exponent is 16383 − 1074 = 15309 = 3BCDh.
        Load(double.Epsilon); Assert.Equal("3BCD:8000000000000000", StoreExt());
        LoadExt(0x7FFF, 0xC000000000000000); Assert.True(double.IsNaN(Store()));
        // 3C01h = 15361 is exponent −1022, the smallest normal double.
        LoadExt(0x3C01, 0x8000000000000000); Assert.Equal(2.2250738585072014e-308, Store());
        LoadExt(0x3BD1, 0x8000000000000000); Assert.Equal(16 * double.Epsilon, Store());
        Load(9223372036854775808.0); Fpu.Reg(0xD9, 0xFE);        // fsin out of range: unchanged, C2
        Assert.Equal(0x400u, StatusWord() & 0x400); Assert.Equal(9223372036854775808.0, Store());
        Load(1); Fpu.Reg(0xD9, 0xFF);                            // fcos in range clears C2
        Assert.Equal(0u, StatusWord() & 0x400); Assert.Equal(Math.Cos(1), Store());
        Load(double.PositiveInfinity); Fpu.Reg(0xD9, 0xF2);      // fptan of inf pushes a NaN
        Assert.True(double.IsNaN(Store())); Store();
        // TOP is back at 0, so fptan pushed exactly one value besides replacing ST0.
        Assert.Equal(0u, StatusWord() & 0x3800);
    }

    [Fact]
    public void FpuRoundsHalfToEven()
    {
        uint at = lin(0x11F, 0x300);
        BitConverter.GetBytes((short)29).CopyTo(Mem, at);
        BitConverter.GetBytes(1.5f).CopyTo(Mem, at + 4);
        Fpu.Mem(0xDF, 0x06, at);         // fild word
        Fpu.Mem(0xD8, 0x0E, at + 4);     // fmul dword
        Fpu.Mem(0xDF, 0x1E, at + 8);     // fistp word
        // 29 × 1.5 = 43.5 is halfway, and rounding picks the even 44.
        Assert.Equal(44, BitConverter.ToInt16(Mem, (int)at + 8));
        Assert.Contains("FPU instruction DD F8", Assert.Throws<GameError>(() => Fpu.Reg(0xDD, 0xF8)).Message);
    }
}
