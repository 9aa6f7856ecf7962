/*
 * Tests file classification, matching, reading entries from disk, zone assignment and the file
 * helpers. FileKinds gives an entry one primary kind. FileMatch combines a kind set, an extension
 * list and a name term, and ZoneResolver decides which zone shows each listed entry. Paths and
 * FileOps handle normalising, containment, unique names, moves and listing. Most tests build
 * FileEntry values in memory, and the disk tests work in a TempDir that each test disposes at its
 * end.
 */
using SyveTix.Core;

namespace SyveTix.Core.Tests;

public class FileKindsTests
{
    /// <summary>
    /// Builds an in-memory entry under /x with a fixed time and zero size, so only the name and the
    /// directory and package flags vary.
    /// </summary>
    static FileEntry F(string name, bool dir = false, bool package = false) => new("/x/" + name, name, dir, package, DateTime.UnixEpoch, 0);

    [Fact]
    public void RawValueAndTryParse()
    {
        Assert.Equal("pdfs", FileKind.Pdfs.RawValue());
        Assert.Equal(FileKind.Pdfs, FileKinds.TryParse("pdfs"));
        // TryParse accepts only the exact lowercase raw value and does not take a number string as
        // an enum ordinal.
        Assert.Null(FileKinds.TryParse("Pdfs"));
        Assert.Null(FileKinds.TryParse(""));
        Assert.Null(FileKinds.TryParse("3"));
    }

    [Fact]
    public void PrimaryPrefersRealKindsOverScreenshots()
    {
        // An image extension beats the screenshot-like name, so Screenshots is chosen only when
        // nothing else matches, as with the extensionless name below.
        Assert.Equal(FileKind.Images, FileKinds.Primary(F("Screenshot 1.png")));
        Assert.Equal(FileKind.Screenshots, FileKinds.Primary(F("Screen Shot 2")));
        // The directory flag beats the .js extension, a directory that is also a package counts as
        // an app, and the .EXE check ignores case.
        Assert.Equal(FileKind.Folders, FileKinds.Primary(F("site.js", dir: true)));
        Assert.Equal(FileKind.Apps, FileKinds.Primary(F("Tool.app", dir: true, package: true)));
        Assert.Equal(FileKind.Installers, FileKinds.Primary(F("setup.EXE")));
        Assert.Null(FileKinds.Primary(F("data.xyz")));
    }

    [Fact]
    public void MatchAdmitsKindsOrExtensionsAndNeedsTheName()
    {
        // Kinds and extensions are alternatives, but the name term must always match, and it
        // ignores case. invoice.txt passes by extension, Invoice 1.pdf passes by kind, report.pdf
        // lacks the name, and invoice.png fits neither kind nor extension. ".TXT, " works as a
        // plain txt entry.
        var m = new FileMatch([FileKind.Pdfs], ".TXT, ", "invoice");
        Assert.True(m.Matches(F("Invoice 1.pdf")));
        Assert.True(m.Matches(F("invoice.txt")));
        Assert.False(m.Matches(F("report.pdf")));
        Assert.False(m.Matches(F("invoice.png")));
        // With no kinds and an empty extension list, any type passes. A list of blanks with a
        // blank name term still rejects a.pdf.
        Assert.True(new FileMatch(null, "", "inv").Matches(F("INV.bin")));
        Assert.False(new FileMatch(null, " , ", " ").Matches(F("a.pdf")));
    }

    [Fact]
    public void EntryFromDiskAndExt()
    {
        using var dir = new TempDir();
        // From reads the entry from disk, giving the extension lowercased without its dot and the
        // size as the 3 bytes written.
        var file = FileEntry.From(dir.File("Report.PDF", "abc"))!;
        Assert.Equal(("pdf", 3L, false), (file.Ext, file.Size, file.IsDirectory));
        // A folder named Tool.app is reported as both a directory and a package, and a path that
        // does not exist gives null instead of throwing.
        var app = FileEntry.From(Directory.CreateDirectory(Path.Join(dir.Path, "Tool.app")).FullName)!;
        Assert.True(app.IsDirectory && app.IsPackage);
        Assert.Null(FileEntry.From(Path.Join(dir.Path, "missing")));
    }
}

public class ZoneResolverTests
{
    const string Desk = "/desk";
    static FileEntry F(string name, bool dir = false) => new(Desk + "/" + name, name, dir, false, DateTime.UnixEpoch, 0);
    /// <summary>
    /// Makes a zone with a fresh id. The match defaults to an empty FileMatch and the source to the
    /// desk folder, and pinned names are optional.
    /// </summary>
    static ZoneSpec Z(string mode, FileMatch? match = null, string source = Desk, params string[] pinned) =>
        new() { Id = Guid.NewGuid(), Source = source, Mode = mode, Match = match ?? new(), Pinned = pinned };
    static string[] Names(ZoneSpec z, IReadOnlyList<ZoneSpec> all, params FileEntry[] files) =>
        ZoneResolver.Files(z, files, all).Select(f => f.Name).ToArray();

    [Fact]
    public void PinsThenFirstRuleThenFirstUnsorted()
    {
        // pinned.pdf goes to docs by its pin, even though pdfs would claim it by rule. a.pdf goes
        // to pdfs, the first rule zone that matches, and b.txt falls through to docs as a
        // document. c.png matches no rule, so it lands in the first unsorted zone and rest2 stays
        // empty.
        var pdfs = Z("rules", new([FileKind.Pdfs]));
        var docs = Z("rules", new([FileKind.Pdfs, FileKind.Documents]), Desk, "pinned.pdf");
        var rest = Z("unsorted");
        var rest2 = Z("unsorted");
        ZoneSpec[] all = [pdfs, docs, rest, rest2];
        FileEntry[] files = [F("a.pdf"), F("b.txt"), F("pinned.pdf"), F("c.png")];
        Assert.Equal(["a.pdf"], Names(pdfs, all, files));
        Assert.Equal(["b.txt", "pinned.pdf"], Names(docs, all, files));
        Assert.Equal(["c.png"], Names(rest, all, files));
        Assert.Empty(Names(rest2, all, files));
    }

    [Fact]
    public void EverythingShowsAllButOtherZonesFolders()
    {
        // The everything zone hides Inbox because the rules zone reads from it, while Shelf still
        // shows, because a shelf zone, being a reference mode, does not claim its source folder.
        var everything = Z("everything");
        var inner = Z("rules", new([FileKind.Pdfs]), Desk + "/Inbox");
        var shelf = Z("shelf", source: Desk + "/Shelf");
        Assert.Equal(["a.pdf", "Shelf"], Names(everything, [everything, inner, shelf], F("a.pdf"), F("Inbox", true), F("Shelf", true)));
    }

    [Fact]
    public void ReferenceModes()
    {
        Assert.True(ZoneResolver.IsReference("shelf") && ZoneResolver.IsReference("tag"));
        Assert.False(ZoneResolver.IsReference("everything"));
        // A zone not yet in the list still takes part.
        Assert.Equal(["a.pdf"], Names(Z("unsorted"), [], F("a.pdf")));
    }
}

public class FileOpsTests
{
    [Fact]
    public void NormalizeAndIsInside()
    {
        // Normalize expands a leading ~ to the user profile and drops a trailing separator. Blank
        // input becomes an empty string, and the root stays /.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        Assert.Equal(Path.Join(home, "Downloads"), Paths.Normalize("~/Downloads/"));
        Assert.Equal("", Paths.Normalize("  "));
        Assert.Equal("/", Paths.Normalize("/"));
        // IsInside compares whole segments and is strict. /a/bc is not inside /a/b, a path is not
        // inside itself, and a trailing slash on the parent makes no difference.
        Assert.True(Paths.IsInside("/a/b/c", "/a/b/"));
        Assert.False(Paths.IsInside("/a/bc", "/a/b"));
        Assert.False(Paths.IsInside("/a/b", "/a/b"));
    }

    [Fact]
    public void UniquePathCountsUpBeforeTheExtension()
    {
        using var dir = new TempDir();
        // With report.pdf and report 2.pdf taken, the next free name is report 3.pdf. The counter
        // goes before the last extension only, so a.tar.gz becomes a.tar 2.gz, and .env is treated
        // as all name. A path that is free comes back unchanged.
        var report = dir.File("report.pdf");
        dir.File("report 2.pdf");
        Assert.Equal(Path.Join(dir.Path, "report 3.pdf"), FileOps.UniquePath(report));
        Assert.Equal(Path.Join(dir.Path, ".env 2"), FileOps.UniquePath(dir.File(".env")));
        Assert.Equal(Path.Join(dir.Path, "a.tar 2.gz"), FileOps.UniquePath(dir.File("a.tar.gz")));
        Assert.Equal(Path.Join(dir.Path, "free.txt"), FileOps.UniquePath(Path.Join(dir.Path, "free.txt")));
    }

    [Fact]
    public void MoveOrCopyRenamesOnClashAndRefusesAFolderIntoItself()
    {
        using var dir = new TempDir();
        var target = Path.Join(dir.Path, "target");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Join(target, "a.txt"), "old");
        // target already holds an a.txt, so the moved file lands at a 2.txt and keeps its new
        // content. Moving target into its own sub folder throws IOException.
        var moved = FileOps.MoveOrCopy(dir.File("a.txt", "new"), target);
        Assert.Equal(Path.Join(target, "a 2.txt"), moved);
        Assert.Equal("new", File.ReadAllText(moved));
        Assert.Throws<IOException>(() => FileOps.MoveOrCopy(target, Path.Join(target, "sub")));
    }

    [Fact]
    public void MoveOrCopyTakesAFolderToAnotherMount()
    {
        // On Linux /dev/shm is a mount of its own, though its root is "/" like the temp folder's.
        if (!Directory.Exists("/dev/shm")) return;
        using var dir = new TempDir();
        var src = Path.Join(dir.Path, "photos");
        Directory.CreateDirectory(src);
        File.WriteAllText(Path.Join(src, "a.txt"), "x");
        // A random folder name keeps runs apart, and finally deletes it whether or not the
        // assertion passes.
        var other = Path.Join("/dev/shm", "syvetix-" + Guid.NewGuid().ToString("N"));
        try { Assert.Equal("x", File.ReadAllText(Path.Join(FileOps.MoveOrCopy(src, other), "a.txt"))); }
        finally { Directory.Delete(other, true); }
    }

    [Fact]
    public void ListSkipsDotFilesAndAMissingFolderIsEmpty()
    {
        using var dir = new TempDir();
        // Names starting with a dot are skipped, and a missing folder yields an empty list rather
        // than an exception.
        dir.File(".hidden");
        dir.File("shown.txt");
        Assert.Equal(["shown.txt"], FileOps.List(dir.Path).Select(e => e.Name));
        Assert.Empty(FileOps.List(Path.Join(dir.Path, "missing")));
    }
}
