/*
 * Pairs an Id with its list of JournalEntry values; Entries is an ordinary List, so items can be
 * added or removed even though the property is init-only.
 */
namespace IxbeDor.Patching;

public sealed record JournalState
{
    public string Id { get; init; } = default!;

    public List<JournalEntry> Entries { get; init; } = default!;

    public JournalState(string Id, List<JournalEntry> Entries)
    {
        this.Id = Id;
        this.Entries = Entries;
    }

    public void Deconstruct(out string Id, out List<JournalEntry> Entries)
    {
        Id = this.Id;
        Entries = this.Entries;
    }
}
