// The Win16 API (KERNEL, USER, GDI, sound) is the host the game runs on and is not rebuilt
// here: every import the program names goes to Missing, which stops the game with an error
// naming the import. An implemented import would be a parameterless public static method
// named MODULE_Name that pops its own return address and arguments.

using System;

namespace Recomp;

public static unsafe partial class Imp
{
    public static void Missing(string name) => throw new GameError("import " + name + " is not implemented");
}
