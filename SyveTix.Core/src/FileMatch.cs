namespace SyveTix.Core;

// What a zone collects: a name filter, and any of its kinds or extensions.
public sealed class FileMatch(IEnumerable<FileKind>? kinds = null, string extensions = "", string nameContains = "")
{
    public List<FileKind> Kinds { get; } = kinds?.ToList() ?? [];
    /// <summary>
    /// Null arguments become empty strings, so Trim and Split never see null.
    /// </summary>
    public string Extensions { get; } = extensions ?? "";
    public string NameContains { get; } = nameContains ?? "";

    /// The extension list as a set: comma-split, trimmed, dots and case dropped.
    public IReadOnlySet<string> ExtensionSet =>
        Extensions.Split(',').Select(x => x.Trim().Replace(".", "", StringComparison.Ordinal).ToLowerInvariant()).Where(x => x.Length > 0).ToHashSet();

    public bool IsEmpty => Kinds.Count == 0 && ExtensionSet.Count == 0 && string.IsNullOrWhiteSpace(NameContains);

    public bool Matches(FileEntry e)
    {
        // An empty match admits nothing, so a newly added rules zone takes no files from the
        // catch-all.
        if (IsEmpty) return false; // nothing to sit in yet
        var contains = NameContains.Trim();
        var nameOK = contains.Length == 0 || e.Name.Contains(contains, StringComparison.OrdinalIgnoreCase);
        var exts = ExtensionSet;
        // Kinds and extensions are alternatives, and the name filter must also hold. For example,
        // kinds [Pdfs], extensions "txt" and name "invoice" admit "Invoice 1.pdf" and
        // "invoice.txt" but not "report.pdf". A name-only match admits any file whose name
        // contains it.
        var fileKindOK = (Kinds.Count == 0 && exts.Count == 0) || Kinds.Any(k => k.Matches(e)) || exts.Contains(e.Ext);
        return nameOK && fileKindOK;
    }
}
