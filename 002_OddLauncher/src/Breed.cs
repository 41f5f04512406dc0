/*
 * Holds one breed entry's file details and flags, and derives a display title and a status text
 * from them.
 */
using System.IO.Compression;

namespace OddLauncher;

public sealed class Breed
{
    public string Folder { get; set; }
    public string FileName { get; set; }
    public string BreedName { get; set; }
    public string PetName { get; set; }
    public string Detail { get; set; }
    public bool Enabled { get; set; }

    public string Title => !string.IsNullOrEmpty(BreedName) ? BreedName : FileName;
    public bool Hatched { get; set; }
    /// <summary>
    /// A disabled entry always shows "Disabled", even if hatched; a hatched entry without a pet
    /// name shows just "Hatched".
    /// </summary>
    public string Status => Enabled
        ? Hatched ? (string.IsNullOrEmpty(PetName) ? "Hatched" : $"Hatched: {PetName}") : "Unhatched egg"
        : "Disabled";
}
