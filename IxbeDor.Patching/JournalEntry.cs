/*
 * Holds one path with two flags, set through the positional constructor and read back by
 * Deconstruct in the same order: RelativePath, HadOriginal, Installed.
 */
namespace IxbeDor.Patching;

public sealed record JournalEntry
{
    public string RelativePath { get; init; } = default!;

    public bool HadOriginal { get; init; }

    public bool Installed { get; init; }

    public JournalEntry(string RelativePath, bool HadOriginal, bool Installed)
    {
        this.RelativePath = RelativePath;
        this.HadOriginal = HadOriginal;
        this.Installed = Installed;
    }

    public void Deconstruct(out string RelativePath, out bool HadOriginal, out bool Installed)
    {
        RelativePath = this.RelativePath;
        HadOriginal = this.HadOriginal;
        Installed = this.Installed;
    }
}
