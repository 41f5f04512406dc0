using System.Windows.Media;

namespace OddLauncher;

// one ball as the game builds it from the files
public sealed class Ball
{
    public int Index;
    public string Name;
    public double X, Y, Z, Size;
    public int Color, Fuzz;
    public bool Omitted, Added;
    public int Group;
    public bool Hidden;
    /// <summary>
    /// A ball draws only when it is neither omitted nor hidden.
    /// </summary>
    public bool Visible => !Omitted && !Hidden;
    public Color? TexColor;
    public int Outline = -1;         // -1 = none
    public int OutlineColor = 244;
    public int Texture = -1;         // index into the model's textures, -1 = none
    public int Base = -1;
    public int Row = -1;
}

// a tube linking two balls
public sealed class Line
{
    public int A, B, Color, LColor, RColor, Row;
    public double StartPct, EndPct;
}
