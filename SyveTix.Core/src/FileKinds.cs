/*
 * Converts FileKind values to and from their wire strings, gives each a display title, and decides
 * whether a FileEntry belongs to a kind. Most kinds match by extension through the Ext table,
 * Screenshots by a name prefix and Folders by being a directory that isn't an .app package.
 * Primary tries the kinds in enum order and falls back to Screenshots only when none fit, so
 * "Screenshot 1.png" reports Images.
 */
using static SyveTix.Core.FileKind;

namespace SyveTix.Core;

// The kind of thing a Files source can show.

public static class FileKinds
{
    /// wire string <-> enum: images<->Images, pdfs<->Pdfs
    public static string RawValue(this FileKind k)
    { var s = k.ToString(); return char.ToLowerInvariant(s[0]) + s[1..]; }

    /// <summary>
    /// Accepts only the form RawValue produces: "pdfs" becomes "Pdfs" and parses to Pdfs.
    /// </summary>
    public static FileKind? TryParse(string raw)
    {
        // The length check keeps raw[0] from throwing, and a capital first letter is refused, so
        // "Pdfs" returns null.
        if (raw.Length == 0 || !char.IsLower(raw[0])) return null;
        // IsDefined turns away parsed values that name no declared member.
        return Enum.TryParse(char.ToUpperInvariant(raw[0]) + raw[1..], out FileKind k) && Enum.IsDefined(k) ? k : null;
    }

    /// Human label: "PDFs" rather than the enum's "Pdfs".
    public static string Title(this FileKind k) => k == Pdfs ? "PDFs" : k.ToString();

    /// kind admits the file. Screenshots aren't an extension group: they're a name.
    public static bool Matches(this FileKind k, FileEntry e) => k switch
    {
        Screenshots => e.Name.StartsWith("screenshot", StringComparison.OrdinalIgnoreCase) || e.Name.StartsWith("screen shot", StringComparison.OrdinalIgnoreCase) || e.Name.StartsWith("cleanshot", StringComparison.OrdinalIgnoreCase) || e.Name.StartsWith("screen recording", StringComparison.OrdinalIgnoreCase),
        Folders => e.IsDirectory && !e.IsPackage,
        _ => Ext.TryGetValue(k, out var exts) && exts.Contains(e.Ext),
    };

    /// A file's kind for display; Screenshots only when no other kind fits. Null when no kind matches.
    public static FileKind? Primary(FileEntry e) =>
        Enum.GetValues<FileKind>().Where(k => k != Screenshots).Cast<FileKind?>().FirstOrDefault(k => k!.Value.Matches(e))
        ?? (Screenshots.Matches(e) ? Screenshots : (FileKind?)null);

    /// <summary>
    /// A kind missing here, other than Screenshots and Folders, matches nothing. An .app bundle has
    /// Ext "app", so it lands in Apps even though Folders excludes it.
    /// </summary>
    private static readonly Dictionary<FileKind, HashSet<string>> Ext = new()
    {
        [Images] = new(StringComparer.OrdinalIgnoreCase) { "png", "jpg", "jpeg", "gif", "heic", "heif", "webp", "tiff", "tif", "bmp", "svg", "raw", "cr2", "nef", "arw", "dng", "psd", "avif", "ico" },
        [Pdfs] = new(StringComparer.OrdinalIgnoreCase) { "pdf" },
        [Documents] = new(StringComparer.OrdinalIgnoreCase) { "doc", "docx", "pages", "txt", "rtf", "md", "odt", "tex", "epub" },
        [Spreadsheets] = new(StringComparer.OrdinalIgnoreCase) { "xls", "xlsx", "numbers", "csv", "tsv", "ods" },
        [Presentations] = new(StringComparer.OrdinalIgnoreCase) { "ppt", "pptx", "key", "odp" },
        [Archives] = new(StringComparer.OrdinalIgnoreCase) { "zip", "rar", "7z", "tar", "gz", "tgz", "bz2", "xz" },
        [Installers] = new(StringComparer.OrdinalIgnoreCase) { "dmg", "pkg", "mpkg", "iso", "msi", "msix", "appx", "exe" },
        [Code] = new(StringComparer.OrdinalIgnoreCase) { "swift", "py", "js", "ts", "tsx", "jsx", "java", "c", "cpp", "h", "m", "rb", "go", "rs", "php", "html", "css", "json", "yml", "yaml", "xml", "sh", "kt", "ipynb", "cs", "ps1" },
        [Audio] = new(StringComparer.OrdinalIgnoreCase) { "mp3", "wav", "aac", "m4a", "flac", "aiff", "ogg", "wma" },
        [Video] = new(StringComparer.OrdinalIgnoreCase) { "mp4", "mov", "avi", "mkv", "m4v", "webm", "wmv" },
        [Apps] = new(StringComparer.OrdinalIgnoreCase) { "app", "lnk", "url" },
    };
}
