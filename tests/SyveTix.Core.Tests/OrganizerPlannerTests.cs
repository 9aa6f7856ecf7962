/*
 * Tests OrganizerPlanner.Plan, which takes a listing, the rules, a predicate and a set of
 * normalised paths to skip. It returns a job for each entry that the first fitting rule would
 * move, and the predicate returning false blocks that job.
 */
using SyveTix.Core;

namespace SyveTix.Core.Tests;

public class OrganizerPlannerTests
{
    static readonly string Src = Path.Join(Path.GetTempPath(), "src");
    static FileEntry File(string name, bool dir = false) => new(Path.Join(Src, name), name, dir, false, DateTime.UtcNow, 1);
    static OrganizerRule Rule(string dest, string ext, bool enabled = true) =>
        new() { Name = dest, Enabled = enabled, SourcePath = Src, DestinationPath = dest, Match = new FileMatch(null, ext) };
    static readonly HashSet<string> None = [];

    [Fact]
    public void FirstEnabledMatchingRuleWithADestinationWins()
    {
        // The disabled rule and the blank-destination rule are passed over, so the third rule wins
        // and the fourth is never reached. The job's Destination is normalised while the rule
        // keeps its raw text.
        var pdfs = Path.Join(Src, "..", "pdfs");
        var jobs = OrganizerPlanner.Plan([File("a.pdf")],
            [Rule(Path.Join(Src, "off"), "pdf", enabled: false), Rule("  ", "pdf"), Rule(pdfs, "pdf"), Rule(Path.Join(Src, "later"), "pdf")],
            _ => true, None);
        var job = Assert.Single(jobs);
        Assert.Equal(Paths.Normalize(pdfs), job.Destination);
        Assert.Equal(pdfs, job.Rule.DestinationPath);
    }

    [Fact]
    public void SkipsRecentAlreadyThereAndFolderIntoItself()
    {
        var recent = File("recent.pdf");
        var asked = new List<string>();
        // Only late.pdf reaches the predicate. recent.pdf is in the skip set, here.txt would go to
        // the folder it already sits in, box would move into its own inner folder, and other.png
        // matches no rule. The predicate then refuses late.pdf, so no job is made.
        var jobs = OrganizerPlanner.Plan(
            [recent, File("here.txt"), File("box", dir: true), File("late.pdf"), File("other.png")],
            [Rule(Src, "txt"), new OrganizerRule { SourcePath = Src, DestinationPath = Path.Join(Src, "box", "inner"), Match = new FileMatch([FileKind.Folders]) }, Rule("/tmp/pdfs", "pdf")],
            e => { asked.Add(e.Name); return e.Name != "late.pdf"; },
            new HashSet<string> { Paths.Normalize(recent.Path) });
        Assert.Empty(jobs);
        Assert.Equal(["late.pdf"], asked);
    }
}
