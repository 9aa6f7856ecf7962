namespace SyveTix.Core;

/// <summary>Which files the organizer's rules move, and where. Pure, apart from the settled check.</summary>
public static class OrganizerPlanner
{
    public sealed record Job(FileEntry Entry, string Destination, OrganizerRule Rule);

    /// <summary>
    /// Each entry goes to the first enabled rule that admits it and has a destination.
    /// <paramref name="settled"/> is asked only about entries that would move; one it refuses is
    /// left for a later pass.
    /// </summary>
    public static IReadOnlyList<Job> Plan(IEnumerable<FileEntry> entries, IReadOnlyList<OrganizerRule> rules,
        Func<FileEntry, bool> settled, IReadOnlySet<string> recentlyMoved)
    {
        var jobs = new List<Job>();
        foreach (var e in entries)
        {
            // What the organizer itself just moved stays put, so two rules can't bounce a file.
            if (recentlyMoved.Contains(Paths.Normalize(e.Path))) continue;
            var rule = rules.FirstOrDefault(r => r.Enabled && r.DestinationPath.Trim().Length > 0 && r.Match.Matches(e));
            if (rule is null) continue;
            var dest = Paths.Normalize(rule.DestinationPath);
            if (Paths.Same(Path.GetDirectoryName(e.Path) ?? "", dest)) continue;
            if (e.IsDirectory && (Paths.Same(e.Path, dest) || Paths.IsInside(dest, e.Path))) continue;
            if (!settled(e)) continue;
            jobs.Add(new Job(e, dest, rule));
        }
        return jobs;
    }
}
