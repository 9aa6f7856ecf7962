namespace SyveTix.Core;

public sealed class ZoneSpec
{
    public required Guid Id { get; init; }
    public required string Source { get; init; }
    public string Mode { get; init; } = "rules";
    public FileMatch Match { get; init; } = new();
    public IReadOnlyList<string> Pinned { get; init; } = [];

    // From files.zone widget.
    public static ZoneSpec From(WidgetItem w, string defaultSource) => new()
    {
        Id = w.Id,
        Source = Paths.Normalize(w.Config.Str("source", defaultSource)),
        Mode = w.Config.Str("mode", "rules"),
        Match = new FileMatch(w.Config.List("kinds").Select(FileKinds.TryParse).OfType<FileKind>(), w.Config.Str("extensions", ""), w.Config.Str("nameContains", "")),
        Pinned = w.Config.List("pinned"),
    };
}

public static class ZoneResolver
{
    public static bool IsReference(string mode) => mode is "shelf" or "tag";

    /// <summary>
    /// Each entry goes to at most one rules or unsorted zone sharing a source. A pin decides first,
    /// then the first matching rules zone in list order, then the first unsorted zone.
    /// </summary>
    public static IReadOnlyList<FileEntry> Files(ZoneSpec zone, IEnumerable<FileEntry> entries, IReadOnlyList<ZoneSpec> all)
    {
        // The zone itself always takes part, even when it isn't in the list yet.
        var zones = all.Any(z => z.Id == zone.Id) ? all : all.Append(zone).ToList();

        // Hide the folders other zones collect from; reference zones don't own a folder.
        var zoneFolders = zones.Where(z => z.Id != zone.Id && !IsReference(z.Mode)).Select(z => z.Source).ToHashSet(Paths.Comparer);
        // Entry paths are normalized before comparison, so a folder another zone collects from is
        // hidden here.
        var visible = entries.Where(e => !zoneFolders.Contains(Paths.Normalize(e.Path))).ToList();
        // An "everything" zone skips pins and rules but still hides other zones' folders.
        if (zone.Mode == "everything") return visible;

        // Zones sharing this folder that split its files between them.
        var siblings = zones.Where(z => Paths.Comparer.Equals(z.Source, zone.Source) && z.Mode is "rules" or "unsorted").ToList();

        // A pinned name belongs to the first zone that pins it.
        var pinnedOwner = new Dictionary<string, Guid>(Paths.NameComparer);
        // List order settles ties: when two siblings pin the same name, TryAdd keeps the earlier
        // one.
        foreach (var sib in siblings)
            foreach (var name in sib.Pinned)
                pinnedOwner.TryAdd(name, sib.Id);

        var ruleZones = siblings.Where(z => z.Mode == "rules").ToList();
        // Only the first unsorted sibling takes leftovers. A zone in any mode other than rules or
        // unsorted is never an owner, so it gets nothing past this point.
        var leftovers = siblings.FirstOrDefault(z => z.Mode == "unsorted")?.Id;

        return visible.Where(e =>
        {
            // Pins match by file name, not full path, and win over every rule.
            if (pinnedOwner.TryGetValue(e.Name, out var owner)) return owner == zone.Id;
            var firstMatch = ruleZones.FirstOrDefault(z => z.Match.Matches(e));
            if (firstMatch is not null) return firstMatch.Id == zone.Id;
            return leftovers == zone.Id;
        }).ToList();
    }
}
