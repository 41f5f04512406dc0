// Control flow for the generated code: calls through the function table, imports, traps,
// interrupts and the selector queries.

using System;
using System.Collections.Generic;
using static Recomp.Cpu;

namespace Recomp;

/// <summary>An error that stops the game; its message names the place or the thing.</summary>
public sealed class GameError(string what) : Exception(what) { }

/// <summary>The game ended itself (int 21h function 4Ch) with this exit code.</summary>
public sealed class GameExit(int code) : Exception("exit " + code) { public readonly int Code = code; }

public static unsafe partial class Prog
{
    /// <summary>Function entry (selector &lt;&lt; 16 | offset) to its translation, filled by Register.</summary>
    public static readonly Dictionary<uint, Action> Funcs = new();
    public static string[] ImportNames = [];
    public static Action[] Imports = [];

    /// <summary>The selector far calls to an import use; the offset is the import's number.</summary>
    const uint ImportSel = 0x87;

    public static void CallNear(uint sel, uint off)
    {
        if (!Funcs.TryGetValue(sel << 16 | off & 0xFFFF, out var f)) Bad(sel, off, "call to code that was not recovered");
        f!();
    }

    public static void CallFar(uint sel, uint off)
    {
        if ((sel & 0xFFFF) == ImportSel) CallImp((int)(off & 0xFFFF));
        else CallNear(sel & 0xFFFF, off);
    }

    public static void CallImp(int n)
    {
        if (n < 0 || n >= Imports.Length) throw new GameError($"call to import {n}, which the program does not name");
        Imports[n]();
    }

    public static void Bad(uint sel, uint off, string what) => throw new GameError($"{what} at {sel:X4}:{off & 0xFFFF:X4}");

    public static void BadJump(uint sel, uint ip, uint target) =>
        throw new GameError($"jump table at {sel:X4}:{ip:X4} reached {target:X4}, which is not among its targets");

    public static void Int(uint n)
    {
        if (n == 0x21 && ah == 0x4C) throw new GameExit((int)al);
        throw new GameError($"interrupt {n:X2}h" + (n == 0x21 ? $" function {ah:X2}h" : ""));
    }

    public static bool SelValid(uint sel) => Present(sel);

    // lar gives the access rights byte in bits 8-15.
    public static uint SelRights(uint sel) => RightsOf(sel) << 8;
}
