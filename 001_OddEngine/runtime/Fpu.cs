// The x87 interpreter that the decoder leaves FPU instructions to: the opcode byte (D8-DF)
// and its ModRM byte, with the operand's linear address for the memory forms. Values are kept
// as doubles; an instruction not covered here stops the game with an error naming it.

using System;
using static Recomp.Cpu;

namespace Recomp;

public static class Fpu
{
    static readonly double[] St = new double[8];
    static int top;
    /// <summary>The status word without its TOP field (C0 bit 8, C1 bit 9, C2 bit 10, C3 bit 14).</summary>
    static uint status;
    static uint control = 0x037F;

    static ref double ST(int i) => ref St[(top + i) & 7];
    static void Push(double v) { top = (top - 1) & 7; St[top] = v; }
    static double Pop() { double v = St[top]; top = (top + 1) & 7; return v; }
    static uint StatusWord => status & ~0x3800u | (uint)top << 11;

    static GameError Unknown(int op, int modrm) => new($"FPU instruction {op:X2} {modrm:X2}");

    // ---------- memory operands ----------

    static ushort U16(uint l) => BitConverter.ToUInt16(Cpu.Mem, (int)l);
    static void Put(uint l, byte[] b) => b.CopyTo(Cpu.Mem, (int)l);

    static double ReadExt(uint l)
    {
        ulong mant = BitConverter.ToUInt64(Cpu.Mem, (int)l);
        int se = U16(l + 8), exp = se & 0x7FFF, s = 15372 - exp;
        double v = exp == 0x7FFF
            ? BitConverter.Int64BitsToDouble(0x7FFL << 52 | (long)(mant << 1 >> 12) | (mant << 1 != 0 ? 1L << 51 : 0))
            : s < 12 ? Math.ScaleB(mant, exp - 16383 - 63) : BitConverter.Int64BitsToDouble((long)Subnormal(mant, s));
        return (se & 0x8000) != 0 ? -v : v;
    }

    /// <summary>mant / 2^s rounded to nearest even: the bits of a double below the normal range.</summary>
    static ulong Subnormal(ulong mant, int s)
    {
        if (s > 64) return 0;
        ulong q = s == 64 ? 0 : mant >> s, rest = mant - (q << s), half = 1UL << (s - 1);
        return rest > half || rest == half && (q & 1) != 0 ? q + 1 : q;
    }

    static void WriteExt(uint l, double v)
    {
        ulong mant = 0; int exp = 0;
        bool neg = v < 0 || double.IsNegative(v);
        double a = Math.Abs(v);
        if (!double.IsFinite(v)) { exp = 0x7FFF; mant = 1UL << 63 | (ulong)BitConverter.DoubleToInt64Bits(v) << 12 >> 1 | (double.IsNaN(v) ? 1UL << 62 : 0); }
        else if (a != 0)
        {
            exp = (int)Math.Floor(Math.Log2(a));
            mant = (ulong)Math.ScaleB(a, 63 - exp);
            if ((mant & 1UL << 63) == 0) { mant <<= 1; exp--; }
            exp += 16383;
        }
        Put(l, BitConverter.GetBytes(mant));
        Put(l + 8, BitConverter.GetBytes((ushort)(exp | (neg ? 0x8000 : 0))));
    }

    /// <summary>Rounds as the control word's rounding field says.</summary>
    static double Round(double v) => (control >> 10 & 3) switch
    {
        0 => Math.Round(v, MidpointRounding.ToEven),
        1 => Math.Floor(v),
        2 => Math.Ceiling(v),
        _ => Math.Truncate(v),
    };

    /// <summary>An integer store: out of range gives the integer indefinite (the lowest value).</summary>
    static long ToInt(double v, int bits)
    {
        double r = Round(v);
        long lo = -(1L << (bits - 1));
        return double.IsNaN(r) || r < lo || r >= -(double)lo ? lo : (long)r;
    }

    // ---------- arithmetic ----------

    static void Compare(double a, double b)
    {
        status &= ~0x4500u;
        if (double.IsNaN(a) || double.IsNaN(b)) status |= 0x4500;
        else if (a < b) status |= 0x100;
        else if (a == b) status |= 0x4000;
    }

    /// <summary>The eight arithmetic forms by ModRM reg field: add, mul, com, comp, sub, subr, div, divr.</summary>
    static double Arith(int reg, double a, double b) => reg switch
    {
        0 => a + b,
        1 => a * b,
        4 => a - b,
        5 => b - a,
        6 => a / b,
        _ => b / a,
    };

    /// <summary>st0 op value for D8/DA/DC/DE memory forms and D8 register forms.</summary>
    static void ArithSt0(int reg, double v)
    {
        if (reg is 2 or 3) { Compare(ST(0), v); if (reg == 3) Pop(); return; }
        ST(0) = Arith(reg, ST(0), v);
    }

    public static void Mem(int op, int modrm, uint l)
    {
        int reg = modrm >> 3 & 7;
        switch (op, reg)
        {
            case (0xD8, _): ArithSt0(reg, BitConverter.ToSingle(Cpu.Mem, (int)l)); return;
            case (0xDA, _): ArithSt0(reg, BitConverter.ToInt32(Cpu.Mem, (int)l)); return;
            case (0xDC, _): ArithSt0(reg, BitConverter.ToDouble(Cpu.Mem, (int)l)); return;
            case (0xDE, _): ArithSt0(reg, BitConverter.ToInt16(Cpu.Mem, (int)l)); return;
            case (0xD9, 0): Push(BitConverter.ToSingle(Cpu.Mem, (int)l)); return;
            case (0xD9, 2): Put(l, BitConverter.GetBytes((float)ST(0))); return;
            case (0xD9, 3): Put(l, BitConverter.GetBytes((float)Pop())); return;
            case (0xD9, 5): control = U16(l); return;
            case (0xD9, 7): Put(l, BitConverter.GetBytes((ushort)control)); return;
            case (0xDB, 0): Push(BitConverter.ToInt32(Cpu.Mem, (int)l)); return;
            case (0xDB, 2): Put(l, BitConverter.GetBytes((int)ToInt(ST(0), 32))); return;
            case (0xDB, 3): Put(l, BitConverter.GetBytes((int)ToInt(Pop(), 32))); return;
            case (0xDB, 5): Push(ReadExt(l)); return;
            case (0xDB, 7): WriteExt(l, Pop()); return;
            case (0xDD, 0): Push(BitConverter.ToDouble(Cpu.Mem, (int)l)); return;
            case (0xDD, 2): Put(l, BitConverter.GetBytes(ST(0))); return;
            case (0xDD, 3): Put(l, BitConverter.GetBytes(Pop())); return;
            case (0xDD, 7): Put(l, BitConverter.GetBytes((ushort)StatusWord)); return;
            case (0xDF, 0): Push(BitConverter.ToInt16(Cpu.Mem, (int)l)); return;
            case (0xDF, 2): Put(l, BitConverter.GetBytes((short)ToInt(ST(0), 16))); return;
            case (0xDF, 3): Put(l, BitConverter.GetBytes((short)ToInt(Pop(), 16))); return;
            case (0xDF, 5): Push(BitConverter.ToInt64(Cpu.Mem, (int)l)); return;
            case (0xDF, 7): Put(l, BitConverter.GetBytes(ToInt(Pop(), 64))); return;
        }
        throw Unknown(op, modrm);
    }

    public static void Reg(int op, int modrm)
    {
        int reg = modrm >> 3 & 7, i = modrm & 7;
        switch (op)
        {
            case 0xD8: ArithSt0(reg, ST(i)); return;
            case 0xDC when reg is not (2 or 3):
                // st(i) = st(i) op st0; the sub and div forms swap: E0 is subr, E8 sub.
                ST(i) = Arith(reg ^ (reg >= 4 ? 1 : 0), ST(i), ST(0)); return;
            case 0xDE when reg is not (2 or 3):
                ST(i) = Arith(reg ^ (reg >= 4 ? 1 : 0), ST(i), ST(0)); Pop(); return;
            case 0xDE when modrm == 0xD9: Compare(ST(0), ST(1)); Pop(); Pop(); return;
            case 0xDA when modrm == 0xE9: Compare(ST(0), ST(1)); Pop(); Pop(); return;
            case 0xDB when modrm == 0xE2: status &= 0x4700; return;
            case 0xDB when modrm == 0xE3: status = 0; control = 0x037F; top = 0; return;
            case 0xDD when reg == 0: return;
            case 0xDD when reg == 2: ST(i) = ST(0); return;
            case 0xDD when reg == 3: ST(i) = ST(0); Pop(); return;
            case 0xDD when reg is 4 or 5: Compare(ST(0), ST(i)); if (reg == 5) Pop(); return;
            case 0xDF when modrm == 0xE0: ax = StatusWord; return;
            case 0xD9 when reg == 0: Push(ST(i)); return;
            case 0xD9 when reg == 1: (ST(0), ST(i)) = (ST(i), ST(0)); return;
            case 0xD9: if (D9(modrm)) return; break;
        }
        throw Unknown(op, modrm);
    }

    /// <summary>fprem's quotient bits: Q2 in C0, Q1 in C3, Q0 in C1.</summary>
    static uint Quotient(double x, double y)
    {
        double r = Math.Abs(x % (8 * y)), a = Math.Abs(y);
        uint q = 0;
        for (int b = 2; b >= 0; b--)
            if (r >= a * (1 << b)) { r -= a * (1 << b); q |= 1u << b; }
        return (q & 4) << 6 | (q & 2) << 13 | (q & 1) << 9;
    }

    /// <summary>fsin, fcos, fsincos and fptan leave a finite |x| of 2^63 or more as it is and set C2; else C2 clears.</summary>
    static bool InRange(double x)
    {
        bool far = Math.Abs(x) is >= 9223372036854775808.0 and < double.PositiveInfinity;
        status = far ? status | 0x400 : status & ~0x400u;
        return !far;
    }

    /// <summary>The D9 register forms without an st(i) operand: constants and functions of st0.</summary>
    static bool D9(int modrm)
    {
        double x = ST(0);
        switch (modrm)
        {
            case 0xD0: break;
            case 0xE0: ST(0) = -x; break;
            case 0xE1: ST(0) = Math.Abs(x); break;
            case 0xE4: Compare(x, 0); break;
            case 0xE8: Push(1); break;
            case 0xE9: Push(Math.Log2(10)); break;
            case 0xEA: Push(Math.Log2(Math.E)); break;
            case 0xEB: Push(Math.PI); break;
            case 0xEC: Push(Math.Log10(2)); break;
            case 0xED: Push(Math.Log(2)); break;
            case 0xEE: Push(0); break;
            case 0xF0: ST(0) = Math.Pow(2, x) - 1; break;
            case 0xF1: Pop(); ST(0) = ST(0) * Math.Log2(x); break;
            case 0xF2: if (InRange(x)) { ST(0) = Math.Tan(x); Push(double.IsFinite(x) ? 1 : double.NaN); } break;
            case 0xF3: Pop(); ST(0) = Math.Atan2(ST(0), x); break;
            case 0xF8: status = status & ~0x4700u | Quotient(x, ST(1)); ST(0) = x % ST(1); break;
            case 0xFA: ST(0) = Math.Sqrt(x); break;
            case 0xFB: if (InRange(x)) { ST(0) = Math.Sin(x); Push(Math.Cos(x)); } break;
            case 0xFC: ST(0) = Round(x); break;
            case 0xFD: ST(0) = x * Math.Pow(2, Math.Truncate(ST(1))); break;
            case 0xFE: if (InRange(x)) ST(0) = Math.Sin(x); break;
            case 0xFF: if (InRange(x)) ST(0) = Math.Cos(x); break;
            default: return false;
        }
        return true;
    }
}
