using System.Text.Json;

namespace SyveTix.Core;

/// <summary>The layout file, its backup, and everything else the app keeps in its data folder.</summary>
public sealed class LayoutStore
{
    public string Folder { get; }
    private string LayoutPath => Path.Join(Folder, "layout.json");
    private string BackupPath => Path.Join(Folder, "layout.backup.json");
    /// <summary>Set by EraseAll, so the save on exit can't write the layout back.</summary>
    private bool _erased;
    /// <summary>Whether the layout file was last read or written whole, so Backup never copies a broken one over a good backup.</summary>
    private bool _layoutGood;

    public LayoutStore(string folder)
    {
        Folder = folder;
        // Created now: widgets write into it (NoiseWidget's sounds) before anything is saved.
        Directory.CreateDirectory(folder);
    }

    public static string DefaultFolder() =>
        Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyveTix");

    /// <summary>
    /// The saved layout; if it can't be read or decoded, the backup; else, like a first run, one
    /// profile holding the starter widgets.
    /// </summary>
    public AppSettings Load(Func<IEnumerable<WidgetItem>> starter)
    {
        var settings = File.Exists(LayoutPath) ? TryRead(LayoutPath) : null;
        _layoutGood = settings is not null;
        if (settings is null && File.Exists(LayoutPath)) settings = TryRead(BackupPath);
        return WithProfile(settings ?? new AppSettings(), starter);
    }

    private static AppSettings? TryRead(string path)
    {
        try { return LayoutCodec.Decode(File.ReadAllText(path)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        { return null; }
    }

    /// <summary>AppState.ActiveProfile falls back to Profiles[0], so there must be one.</summary>
    private static AppSettings WithProfile(AppSettings s, Func<IEnumerable<WidgetItem>> widgets)
    {
        if (s.Profiles.Count > 0) return s;
        var profile = new Profile { Widgets = widgets().ToList() };
        s.Profiles.Add(profile);
        s.ActiveProfileId = profile.Id;
        return s;
    }

    public void Backup()
    {
        if (_layoutGood) File.Copy(LayoutPath, BackupPath, overwrite: true);
    }

    /// <summary>Written to a temp file, then moved over the layout, so a crash never leaves half a file.</summary>
    public void Save(AppSettings settings)
    {
        if (_erased) return;
        var temp = LayoutPath + ".tmp";
        File.WriteAllText(temp, LayoutCodec.Encode(settings));
        File.Move(temp, LayoutPath, overwrite: true);
        _layoutGood = true;
    }

    public void Export(AppSettings settings, string path) => File.WriteAllText(path, LayoutCodec.Encode(settings));

    /// <summary>
    /// A layout from elsewhere is not trusted: its rules come in off, and its script commands need
    /// approval again. Nothing is written until the app saves.
    /// </summary>
    public AppSettings Import(string path)
    {
        var s = LayoutCodec.Decode(File.ReadAllText(path));
        foreach (var rule in s.Rules) rule.Enabled = false;
        foreach (var widget in s.Profiles.SelectMany(p => p.Widgets)) widget.Config.Remove("approvedCommand");
        return WithProfile(s, () => []);
    }

    /// <summary>
    /// Deletes layouts, backups, sounds and web widget data. A file still held open (a browser
    /// process that hasn't exited yet) is left, and everything else still goes.
    /// </summary>
    public void EraseAll()
    {
        _erased = true;
        if (!Directory.Exists(Folder)) return;
        foreach (var file in Directory.EnumerateFiles(Folder, "*", SearchOption.AllDirectories))
            try { File.Delete(file); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        try { Directory.Delete(Folder, recursive: true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
