using Microsoft.Win32;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SyveTix.Core;

namespace SyveTix.Windows.Services;

/// <summary>Per-user autostart through the HKCU Run key.</summary>
public static class StartWithWindows
{
    /// <summary>
    /// Per-user values under this key run at logon for this account only; no elevation needed.
    /// </summary>
    private const string Key = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string Name = "SyveTix";

    public static bool Enabled
    {
        // A missing key or a non-string value reads as disabled.
        get { using var k = Registry.CurrentUser.OpenSubKey(Key); return k?.GetValue(Name) is string; }
        set
        {
            // Opens the key writable and creates it if absent; turning it off also never throws
            // when the value is already gone.
            using var k = Registry.CurrentUser.CreateSubKey(Key);
            // Quoted so a path with spaces stays one command rather than being split at the first
            // space.
            if (value) k.SetValue(Name, "\"" + Environment.ProcessPath + "\"");
            else k.DeleteValue(Name, false);
        }
    }
}

/// <summary>Self-uninstall: the running app can't delete its own executable directory,
/// so a detached cmd waits a few seconds for us to exit and then removes it.</summary>
public static class Uninstaller
{
    /// <summary>True when <paramref name="dir"/> looks like the real install folder: it is safe inside a
    /// quoted cmd argument, contains our exe, and is none of the system or user folders (nor a drive root)
    /// that <c>rmdir /s /q</c> must never touch.</summary>
    public static bool CanRemove(string dir, string exeName = "SyveTix.exe")
    {
        if (string.IsNullOrWhiteSpace(dir) || !Validators.SafeInQuotedCmdArg(dir)) return false;
        // Trailing separators are trimmed on both sides so "C:\App\" and "C:\App" compare equal,
        // and a root "C:\" becomes "C:".
        var full = Path.GetFullPath(dir).TrimEnd('\\', '/');
        if (!File.Exists(Path.Join(full, exeName))) return false;
        return !new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.GetPathRoot(full) ?? "",
        }.Any(o => o.Length > 0 && string.Equals(o.TrimEnd('\\', '/'), full, StringComparison.OrdinalIgnoreCase));
    }

    public static bool ScheduleFolderRemoval()
    {
        // CanRemove before spawning: if something regresses the exe-detection, never rmdir /s the parent.
        var dir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        if (!CanRemove(dir)) return false;
        // Working directory is the temp folder so the cmd process is never sitting inside the
        // folder it deletes.
        ProcessStartInfo CmdInfo(string a) => new("cmd.exe")
        { Arguments = a, UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetTempPath() };
        // /d - never run AutoRun registry commands in this throwaway cmd.
        var inner = CmdInfo($"/d /c \"ping -n 4 127.0.0.1 >nul & rmdir /s /q \"{dir}\"\"");
        // Not awaited. True means only that cmd started; the removal happens about three seconds
        // later, after four pings.
        try { Process.Start(inner); return true; }
        catch (System.ComponentModel.Win32Exception) { return false; }
    }
}
