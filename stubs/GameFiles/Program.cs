// Stand-in (stubs/): writes a stand-in for the user's copy of the game into a folder, made by
// this program's own code from nothing (no byte of the real game): the WAD program, ODDZREZ.DLL
// with the skeleton and palette, a few textures, and two stock breeds, one with a hatched pet.
//
//   dotnet run --project stubs/GameFiles -- DIR

namespace GameFiles;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1) { Console.Error.WriteLine("usage: GameFiles DIR"); return 2; }
        Write(args[0]);
        Console.WriteLine("wrote a stand-in game folder to " + args[0]);
        return 0;
    }

    public static void Write(string dir)
    {
        Directory.CreateDirectory(dir);
        File.WriteAllBytes(Path.Combine(dir, "ODDBALLZ.WAD"), Wad.Build());
        File.WriteAllBytes(Path.Combine(dir, "ODDZREZ.DLL"), Art.Dll());
        Art.Textures(Path.Combine(dir, "ART", "TEXTURES"));
        Breeds.Write(Path.Combine(dir, "Eggz"));
    }
}
