using Recomp;
using Xunit;
using static Recomp.Cpu;

namespace Tests;

/// <summary>The runtime helpers the generated code calls; they share static state, so one class runs them in turn.</summary>
[Collection("cpu")]
public class CpuTests
{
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
        Assert.True(cf); Assert.False(zf); Assert.True(sf != of);
        // cmp 0x8000, 1: above (unsigned) but less (signed overflow)
        sub16(0x8000, 1);
        Assert.False(cf); Assert.True(of); Assert.False(sf);
        // test dx, dx with a negative value sets sf for jns
        and16(0xFFFE, 0xFFFE);
        Assert.True(sf); Assert.False(zf); Assert.False(cf);
        // add carries out of 16 bits; inc leaves cf alone
        Assert.Equal(0u, add16(0xFFFF, 1));
        Assert.True(cf); Assert.True(zf);
        Assert.Equal(0x8000u, inc16(0x7FFF));
        Assert.True(cf); Assert.True(of);
        // neg of a nonzero value sets cf
        Assert.Equal(0xFFFEu, neg16(2));
        Assert.True(cf);
    }

    [Fact]
    public void ShiftsMultipliesAndDivides()
    {
        Assert.Equal(0x0002u, shl16(0x8001, 1)); Assert.True(cf);
        Assert.Equal(0xFFC0u, sar16(0xFF00, 2)); Assert.False(cf);
        Assert.Equal(0x4000u, shr16(0x8001, 1)); Assert.True(cf);
        Assert.Equal(0x0003u, rol16(0x8001, 1)); Assert.True(cf);
        Assert.Equal(0x3000u, imul16_2(0x100, 0x30)); Assert.False(cf);
        imul16_2(0x100, 0x100); Assert.True(of);
        dx = 0; ax = 100; div16(7);
        Assert.Equal(14u, ax); Assert.Equal(2u, dx);
        Assert.Throws<GameError>(() => div16(0));
    }

    [Fact]
    public void OffsetsWrapAt64K()
    {
        ss = 0x11F; bp = 0x10;
        w16(ss, bp + 0xFFFEu, 0x1234);
        Assert.Equal(0x1234u, r16(ss, 0x0E));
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
    public void FpuRoundsHalfToEven()
    {
        uint at = lin(0x11F, 0x300);
        BitConverter.GetBytes((short)29).CopyTo(Mem, at);
        BitConverter.GetBytes(1.5f).CopyTo(Mem, at + 4);
        Fpu.Mem(0xDF, 0x06, at);         // fild word
        Fpu.Mem(0xD8, 0x0E, at + 4);     // fmul dword
        Fpu.Mem(0xDF, 0x1E, at + 8);     // fistp word
        Assert.Equal(44, BitConverter.ToInt16(Mem, (int)at + 8));
        Assert.Contains("FPU instruction DD F8", Assert.Throws<GameError>(() => Fpu.Reg(0xDD, 0xF8)).Message);
    }
}
