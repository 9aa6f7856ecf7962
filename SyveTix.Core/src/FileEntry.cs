namespace SyveTix.Core;

// One file or folder on disk, as a Files row or zone card sees it.
public sealed record FileEntry(string Path, string Name, bool IsDirectory, bool IsPackage, DateTime Modified, long Size)
{
    /// <summary>
    /// Returns null when the path is neither a folder nor a file, or when reading it raises an IO
    /// or access error. Other exceptions propagate.
    /// </summary>
    public static FileEntry? From(string path)
    {
        try
        {
            if (Directory.Exists(path))
            {
                var d = new DirectoryInfo(path);
                // Only folders ending in .app count as packages. Folders always have Size 0, and
                // times are UTC.
                return new FileEntry(d.FullName, d.Name, true, d.Extension.Equals(".app", StringComparison.OrdinalIgnoreCase), d.LastWriteTimeUtc, 0);
            }
            if (File.Exists(path))
            {
                var f = new FileInfo(path);
                return new FileEntry(f.FullName, f.Name, false, false, f.LastWriteTimeUtc, f.Length);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return null;
    }

    /// Extension without the dot, lowercased.
    public string Ext => System.IO.Path.GetExtension(Name).TrimStart('.').ToLowerInvariant();
}
