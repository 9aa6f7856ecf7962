namespace SyveTix.Core;

/// Filesystem path utilities.
public static class Paths
{
    /// Case-insensitive on Windows and macOS, ordinal elsewhere.
    public static readonly StringComparer Comparer =
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    /// File-name keys follow filesystem case rules.
    public static readonly StringComparer NameComparer = Comparer;

    /// Expands ~ and environment variables, makes the path full and drops a trailing separator.
    public static string Normalize(string path)
    {
        // Blank input gives "" rather than resolving to the current directory.
        if (string.IsNullOrWhiteSpace(path)) return "";
        // Only a leading ~ is expanded, and then environment variables are not. "~/Downloads"
        // joins the home folder with "/Downloads".
        var expanded = path.StartsWith('~')
            ? Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), path[1..])
            : Environment.ExpandEnvironmentVariables(path);
        try
        {
            var full = Path.GetFullPath(expanded);
            var root = Path.GetPathRoot(full) ?? "";
            // A root such as "C:\" or "/" keeps its separator; "/tmp/" becomes "/tmp".
            return full.Length > root.Length ? full.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : full;
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // An unresolvable path stays unnormalized, so comparisons against it may not match.
            return expanded; // unresolvable: keep the expanded path
        }
    }

    /// Equality of normalized standardized paths. Case rules depend on the platform.
    public static bool Same(string a, string b) => Comparer.Equals(Normalize(a), Normalize(b));

    /// True when child sits inside parent.
    public static bool IsInside(string child, string parent)
    {
        var c = Normalize(child);
        var p = Normalize(parent);
        var dir = Path.DirectorySeparatorChar.ToString();
        // Adding the separator keeps "/a/bc" from counting as inside "/a/b". The length test means
        // a path is never inside itself.
        return c.Length > p.Length &&
               c.StartsWith(p.EndsWith(dir, StringComparison.Ordinal) ? p : p + dir,
                            OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    public static string Desktop => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
    public static string Downloads => Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
}

/// Local file operations: move-or-copy with collision naming.
public static class FileOps
{
    /// Same collision-naming rule as "name 2.ext", "name 3.ext".
    public static string UniquePath(string path)
    {
        // A free path is returned unchanged. If "report.pdf" is taken, the result is "report
        // 2.pdf", then "report 3.pdf".
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path) ?? "";
        var file = Path.GetFileName(path);
        var dot = file.LastIndexOf('.');
        // ".env" becomes ".env 2", and "archive.tar.gz" becomes "archive.tar 2.gz".
        var name = dot > 0 ? file[..dot] : file; // leading-dot files (.DS_Store) have no extension
        var ext = dot > 0 ? file[dot..] : "";
        // The loop has no upper bound and stops at the first free name.
        for (var n = 2; ; n++)
        {
            var candidate = Path.Join(dir, $"{name} {n}{ext}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }

    /// Compare volumes by the deepest mount point holding each path. Windows: "C:\" vs "D:\",
    /// Unix: "/" vs "/mnt/usb", where every root alone would be "/".
    public static bool SameVolume(string a, string b)
    {
        // The mount table is read once for both paths.
        var mounts = DriveInfo.GetDrives().Select(d => d.Name).ToList();
        return string.Equals(Volume(a, mounts), Volume(b, mounts), StringComparison.OrdinalIgnoreCase);
    }

    static string? Volume(string path, List<string> mounts)
    {
        var full = Path.GetFullPath(path);
        return mounts.Where(m => Paths.Same(m, full) || Paths.IsInside(full, m)).MaxBy(m => m.Length) ?? Path.GetPathRoot(full);
    }

    /// Can throw. On the same volume: move. Across volumes: copy fallback.
    public static string MoveOrCopy(string src, string folder)
    {
        // The folder is created first so that UniquePath probes a real directory. It is a no-op
        // when the folder exists.
        Directory.CreateDirectory(folder);
        // Trimming the trailing separator makes a folder path yield its name instead of "".
        var dest = UniquePath(Path.Join(folder, Path.GetFileName(src.TrimEnd(Path.DirectorySeparatorChar))));
        var isDir = Directory.Exists(src);
        // Moving a folder into itself or its subfolder is refused before anything moves.
        if (isDir && Paths.IsInside(folder, src)) throw new IOException("Can't move a folder into itself.");
        // The returned path may differ from folder plus the source name when the name clashes.
        if (SameVolume(src, folder))
        {
            // Neither move overwrites; both throw if dest exists by now.
            if (isDir) Directory.Move(src, dest);
            else File.Move(src, dest, overwrite: false);
            return dest;
        }
        // A copy leaves the source in place. File.Copy does not overwrite.
        if (isDir) CopyDirectory(src, dest);
        else File.Copy(src, dest);
        return dest;
    }

    /// <summary>
    /// Recursive: files are copied before subfolders. dest comes fresh from UniquePath, so no
    /// top-level target exists yet.
    /// </summary>
    private static void CopyDirectory(string src, string dest)
    {
        Directory.CreateDirectory(dest);
        foreach (var f in Directory.EnumerateFiles(src))
            File.Copy(f, Path.Join(dest, Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(src))
        {
            // Linked folders (junctions, symlinks) are skipped.
            if (new DirectoryInfo(d).LinkTarget == null) CopyDirectory(d, Path.Join(dest, Path.GetFileName(d)));
        }
    }

    /// File picker listing: skips dotfiles, Hidden/System, and app bundles are .app/folders.
    public static IReadOnlyList<FileEntry> List(string folder)
    {
        // A missing or unreadable folder gives an empty list, the same as an empty folder.
        try
        {
            var d = new DirectoryInfo(folder);
            if (!d.Exists) return [];
            // ToList runs inside the try, so errors raised during lazy enumeration reach the
            // catch.
            return d.EnumerateFileSystemInfos()
                .Where(i => !i.Name.StartsWith('.') && (i.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .Select(i => i is DirectoryInfo dd
                    ? new FileEntry(dd.FullName, dd.Name, true, dd.Extension.Equals(".app", StringComparison.OrdinalIgnoreCase), dd.LastWriteTimeUtc, 0)
                    : new FileEntry(i.FullName, i.Name, false, false, i.LastWriteTimeUtc, ((FileInfo)i).Length))
                .ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            return [];
        }
    }
}
