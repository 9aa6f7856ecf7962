/*
 * Tests LayoutStore, which keeps AppSettings as layout.json in its folder. Load returns the stored
 * settings, falls back to the backup when the main file does not parse, and builds a starter
 * profile from the given factory when nothing is stored. Save writes the file and Backup copies it
 * aside. Export and Import go through any path, and EraseAll removes the folder.
 */
using SyveTix.Core;

namespace SyveTix.Core.Tests;

public class LayoutStoreTests
{
    /// <summary>
    /// The first-run factory: one clock at the origin.
    /// </summary>
    static IEnumerable<WidgetItem> Starter() => [new WidgetItem { Kind = WidgetKind.Clock, Frame = new Rect(0, 0, 200, 100) }];

    [Fact]
    public void FirstRunGivesTheStarterProfile()
    {
        using var dir = new TempDir();
        // The data folder does not exist yet, so Load builds one profile from the factory and
        // makes it active.
        var s = new LayoutStore(Path.Join(dir.Path, "data")).Load(Starter);
        var p = Assert.Single(s.Profiles);
        Assert.Equal(p.Id, s.ActiveProfileId);
        Assert.Equal(WidgetKind.Clock, Assert.Single(p.Widgets).Kind);
    }

    [Fact]
    public void SaveThenLoadRoundTrips()
    {
        using var dir = new TempDir();
        var store = new LayoutStore(dir.Path);
        var s = store.Load(Starter);
        s.GridSize = 25;
        store.Save(s);
        // A new store on the same folder gets an empty factory, so the widget it finds must have
        // come from disk.
        var back = new LayoutStore(dir.Path).Load(() => []);
        Assert.Equal(25, back.GridSize);
        Assert.Single(back.Profiles[0].Widgets);
    }

    [Fact]
    public void CorruptFileFallsBackToBackup()
    {
        using var dir = new TempDir();
        var store = new LayoutStore(dir.Path);
        var s = store.Load(Starter);
        s.GridSize = 30;
        store.Save(s);
        store.Backup();
        // Overwrites the main file with text that is not JSON.
        dir.File("layout.json", "{ not json");
        Assert.Equal(30, store.Load(() => []).GridSize);
        // The broken file never replaces the good backup.
        store.Backup();
        Assert.Equal(30, store.Load(() => []).GridSize);
    }

    [Fact]
    public void ImportDisablesRulesAndDropsApprovals()
    {
        using var dir = new TempDir();
        var widget = new WidgetItem { Kind = WidgetKind.Script, Frame = new Rect(0, 0, 200, 200) };
        widget.Config["command"] = ConfigValue.Of("Get-Date");
        widget.Config["approvedCommand"] = ConfigValue.Of("Get-Date");
        // Import turns every rule off and drops approvedCommand while keeping command, and it
        // leaves no files in the store's folder.
        var s = new AppSettings { Profiles = [new Profile(), new Profile { Widgets = [widget] }], Rules = [new OrganizerRule { Enabled = true }] };
        var store = new LayoutStore(Path.Join(dir.Path, "data"));
        var file = Path.Join(dir.Path, "export.json");
        store.Export(s, file);

        var imported = store.Import(file);
        Assert.False(Assert.Single(imported.Rules).Enabled);
        var w = Assert.Single(imported.Profiles[1].Widgets);
        Assert.False(w.Config.ContainsKey("approvedCommand"));
        Assert.Equal("Get-Date", w.Config.Str("command"));
        Assert.Empty(Directory.GetFiles(store.Folder));
    }

    [Fact]
    public void EraseThenSaveLeavesNothing()
    {
        using var dir = new TempDir();
        var store = new LayoutStore(Path.Join(dir.Path, "data"));
        var s = store.Load(Starter);
        store.Save(s);
        // An unrelated file in the folder is erased too, and a Save after EraseAll does not
        // recreate the folder.
        File.WriteAllText(Path.Join(store.Folder, "noise-pink.wav"), "x");
        store.EraseAll();
        store.Save(s);
        Assert.False(Directory.Exists(store.Folder));
    }
}
