// Stand-in (stubs/): the game's WAD, a small NE program of two code segments and an auto data
// segment, assembled here byte by byte. It computes one value from the numbers in its data
// segment and ends with int 21h function 4Ch, AL = that value:
//
//   sum    = the sum of |NUMS[i]| for i < COUNT          (words at DATA:NUMS, count at DATA:COUNT)
//   scaled = sum * FACTOR, rounded half to even by fistp   (FACTOR: a float at DATA:FACTOR)
//   value  = scaled + 10, + 20, - 5 or xor 55h as scaled & 3 is 0, 1, 2 or 3 (the jump table)
//   exit code = value & 0xFF
//
// With the numbers below: |3| + |7| + |-2| + |12| + |5| = 29, 29 * 1.5 = 43.5 -> 44, 44 & 3 = 0,
// 44 + 10 = 54. When the word at DATA:FLAG is not zero the program calls KERNEL ordinal 1 first;
// with the data as written it never does.

namespace GameFiles;

/// <summary>A byte buffer with labels and 8/16-bit relative jumps resolved at the end.</summary>
sealed class Asm
{
    public readonly List<byte> Code = new();
    public readonly List<byte[]> Relocs = new();
    readonly Dictionary<string, int> labels = new();
    readonly List<(int At, string Label, int Size)> fixups = new();

    public int Here => Code.Count;
    public void Label(string name) => labels[name] = Here;
    public void Op(params byte[] b) => Code.AddRange(b);
    public void Word(int v) { Code.Add((byte)v); Code.Add((byte)(v >> 8)); }
    public void Rel8(string label) { fixups.Add((Here, label, 1)); Code.Add(0); }
    public void Rel16(string label) { fixups.Add((Here, label, 2)); Word(0); }
    public void Abs16(string label) { fixups.Add((Here, label, 0)); Word(0); }

    /// <summary>A relocation for the site here: the chain-ending word 0xFFFF, and for a far
    /// pointer room for the selector.</summary>
    public void Reloc(byte src, byte flags, int a, int b)
    {
        Relocs.Add(new[] { src, flags, (byte)Here, (byte)(Here >> 8), (byte)a, (byte)(a >> 8), (byte)b, (byte)(b >> 8) });
        Word(0xFFFF);
        if (src == 3) Word(0);
    }

    public byte[] Bytes()
    {
        foreach (var (at, label, size) in fixups)
        {
            int v = size == 0 ? labels[label] : labels[label] - (at + size);
            if (size == 1 && (v < -128 || v > 127)) throw new InvalidOperationException("short jump too far: " + label);
            Code[at] = (byte)v;
            if (size != 1) Code[at + 1] = (byte)(v >> 8);
        }
        return Code.ToArray();
    }
}

public static class Wad
{
    // DATA layout
    public const int Nums = 0x10, Work = 0x20, Factor = 0x30, Total = 0x34, Scaled = 0x36, Flag = 0x38, Count = 0x3A;
    static readonly short[] Numbers = { 3, 7, -2, 12, 5 };
    const float Scale = 1.5f;
    const int DataSeg = 3, StackTop = 0x800;

    public static byte[] Build()
    {
        var c1 = Code1();
        var c2 = Code2();
        var ne = new NeImage
        {
            ModuleName = "GAME", Flags = 0x0302, AutoData = DataSeg, Heap = 0x200, Stack = 0x400,
            Cs = 1, Ip = 8, Ss = DataSeg, Sp = StackTop,
        };
        ne.Segments.Add((c1.Bytes(), 0x0000, 0, c1.Relocs));
        ne.Segments.Add((c2.Bytes(), 0x0000, 0, c2.Relocs));
        ne.Segments.Add((Data(), 0x0001, StackTop, new List<byte[]>()));
        ne.Modules.Add("KERNEL");
        // One bundle, fixed entries in segment 2: ordinal 1 is `scale`, exported.
        ne.Entries.AddRange(new byte[] { 1, 2, 0x01, 0x00, 0x00 });
        return ne.Build();
    }

    static byte[] Data()
    {
        var d = new byte[0x40];
        for (int i = 0; i < Numbers.Length; i++) BitConverter.GetBytes(Numbers[i]).CopyTo(d, Nums + 2 * i);
        BitConverter.GetBytes(Scale).CopyTo(d, Factor);
        BitConverter.GetBytes((short)Numbers.Length).CopyTo(d, Count);
        return d;
    }

    static Asm Code1()
    {
        var a = new Asm();
        // The jump table sits at the segment's start, where no function's walk runs into it.
        a.Label("table"); a.Abs16("case0"); a.Abs16("case1"); a.Abs16("case2"); a.Abs16("case3");

        a.Label("start");                                       // 0008
        a.Op(0xB8); a.Reloc(2, 0, DataSeg, 0);                  // mov ax, seg DATA
        a.Op(0x8E, 0xD8);                                       // mov ds, ax
        a.Op(0x8E, 0xC0);                                       // mov es, ax
        a.Op(0xBE); a.Word(Nums);                               // mov si, NUMS
        a.Op(0x8B, 0x0E); a.Word(Count);                        // mov cx, [COUNT]
        a.Op(0xBF); a.Word(Work);                               // mov di, WORK
        a.Op(0xFC);                                             // cld
        a.Op(0xF3, 0xA5);                                       // rep movsw
        a.Op(0xE8); a.Rel16("sumabs");                          // call sumabs        ; ax = sum |WORK[i]|
        a.Op(0xA3); a.Word(Total);                              // mov [TOTAL], ax
        a.Op(0x9A); a.Reloc(3, 0, 2, 0);                        // call far CODE2:scale ; ax = scaled
        a.Op(0x8B, 0xD8);                                       // mov bx, ax
        a.Op(0x83, 0xE3, 0x03);                                 // and bx, 3
        a.Op(0x83, 0xFB, 0x03);                                 // cmp bx, 3
        a.Op(0x77); a.Rel8("after");                            // ja after
        a.Op(0xD1, 0xE3);                                       // shl bx, 1
        a.Op(0x2E, 0xFF, 0xA7); a.Abs16("table");               // jmp word cs:[bx+table]
        a.Label("case0"); a.Op(0x05); a.Word(10);               // add ax, 10
        a.Op(0xEB); a.Rel8("after");                            // jmp after
        a.Label("case1"); a.Op(0x05); a.Word(20);               // add ax, 20
        a.Op(0xEB); a.Rel8("after");                            // jmp after
        a.Label("case2"); a.Op(0x2D); a.Word(5);                // sub ax, 5
        a.Op(0xEB); a.Rel8("after");                            // jmp after
        a.Label("case3"); a.Op(0x35); a.Word(0x55);             // xor ax, 55h
        a.Label("after");
        a.Op(0x83, 0x3E); a.Word(Flag); a.Op(0x00);             // cmp word [FLAG], 0
        a.Op(0x74); a.Rel8("finish");                           // je finish
        a.Op(0x50);                                             // push ax
        a.Op(0x9A); a.Reloc(3, 1, 1, 1);                        // call far KERNEL.1
        a.Label("finish");
        a.Op(0xB4, 0x4C);                                       // mov ah, 4Ch
        a.Op(0xCD, 0x21);                                       // int 21h            ; exit, AL = value

        a.Label("sumabs");                                      // near: ax = sum of |WORK[i]|, i < COUNT
        a.Op(0x55);                                             // push bp
        a.Op(0x8B, 0xEC);                                       // mov bp, sp
        a.Op(0x33, 0xC0);                                       // xor ax, ax
        a.Op(0x8B, 0x0E); a.Word(Count);                        // mov cx, [COUNT]
        a.Op(0xBE); a.Word(Work);                               // mov si, WORK
        a.Label("next");
        a.Op(0x8B, 0x14);                                       // mov dx, [si]
        a.Op(0xE8); a.Rel16("absdx");                           // call absdx
        a.Op(0x03, 0xC2);                                       // add ax, dx
        a.Op(0x83, 0xC6, 0x02);                                 // add si, 2
        a.Op(0xE2); a.Rel8("next");                             // loop next
        a.Op(0x5D);                                             // pop bp
        a.Op(0xC3);                                             // ret

        a.Label("absdx");                                       // near: dx = |dx|
        a.Op(0x85, 0xD2);                                       // test dx, dx
        a.Op(0x79); a.Rel8("positive");                         // jns positive
        a.Op(0xF7, 0xDA);                                       // neg dx
        a.Label("positive");
        a.Op(0xC3);                                             // ret
        return a;
    }

    static Asm Code2()
    {
        var a = new Asm();
        a.Label("scale");                                       // far: ax = [TOTAL] * FACTOR, rounded
        a.Op(0x55);                                             // push bp
        a.Op(0x8B, 0xEC);                                       // mov bp, sp
        a.Op(0xDF, 0x06); a.Word(Total);                        // fild word [TOTAL]
        a.Op(0xD8, 0x0E); a.Word(Factor);                       // fmul dword [FACTOR]
        a.Op(0xDF, 0x1E); a.Word(Scaled);                       // fistp word [SCALED]
        a.Op(0x9B);                                             // fwait
        a.Op(0xA1); a.Word(Scaled);                             // mov ax, [SCALED]
        a.Op(0x5D);                                             // pop bp
        a.Op(0xCB);                                             // retf
        return a;
    }
}
