using OddEngine;
using Xunit;

namespace Tests;

public class DecoderTests
{
    [Fact]
    public void PrefixShortDisplacementAndBackwardJump()
    {
        // es: mov ax, [bp-2]
        var mov = X86.Decode(new byte[] { 0x26, 0x8B, 0x46, 0xFE }, 0);
        Assert.Equal("mov", mov.Op);
        Assert.Equal("es", mov.SegOv);
        Assert.Equal("es", mov.Ops[1].Seg);
        Assert.Equal(new[] { "bp" }, mov.Ops[1].Base);
        Assert.Equal(0xFFFE, mov.Ops[1].Disp);
        Assert.Equal(4, mov.SizeBytes);

        // jmp short -4 at offset 0 lands at 0xFFFE
        var jmp = X86.Decode(new byte[] { 0xEB, 0xFC }, 0);
        Assert.Equal("jmp", jmp.Op);
        Assert.Equal("rel", jmp.Ops[0].Kind);
        Assert.Equal(0xFFFE, jmp.Ops[0].Val);
        Assert.Equal(2, jmp.Next);

        // o32 call -8 reads four displacement bytes: six bytes long, landing at 0xFFFE
        var call = X86.Decode(new byte[] { 0x66, 0xE8, 0xF8, 0xFF, 0xFF, 0xFF }, 0);
        Assert.Equal(6, call.Next);
        Assert.Equal(0xFFFE, call.Ops[0].Val);
    }
}
