namespace Shared;

public static class ShortcutHelper
{
    /// <summary>
    /// Writes Desktop\{Name}.lnk to the program's exe through the Windows Script Host, replacing
    /// an old one. Late bound, so that no COM reference is needed.
    /// </summary>
    public static void EnsureDesktopShortcut(ProgramInfo prog, string parentFolder)
    {
        string programFolder = Path.Combine(parentFolder, prog.ShortName);
        string linkPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), prog.Name + ".lnk");
        Type shellType = Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("Windows Script Host is not available.");
        dynamic shell = Activator.CreateInstance(shellType)!;

        // CreateShortcut would load an old link and keep what the new one does not set.
        File.Delete(linkPath);
        dynamic shortcut = shell.CreateShortcut(linkPath);
        shortcut.TargetPath = Path.Combine(programFolder, prog.Name + ".exe");
        shortcut.WorkingDirectory = programFolder;
        shortcut.Save();
    }
}
