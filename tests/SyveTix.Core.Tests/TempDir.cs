namespace SyveTix.Core.Tests;

/// <summary>A fresh folder under the system temp, deleted after the test.</summary>
public sealed class TempDir : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("syvetix-").FullName;
    public string File(string name, string text = "")
    {
        var p = System.IO.Path.Join(Path, name);
        System.IO.File.WriteAllText(p, text);
        return p;
    }
    public void Dispose() { try { Directory.Delete(Path, true); } catch (IOException) { } }
}
