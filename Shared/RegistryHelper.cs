using Microsoft.Win32;

namespace Shared;

/// <summary>Per user (HKCU): the wizard runs without admin rights.</summary>
public static class RegistryHelper
{
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall";

    private static string InnoKey(ProgramInfo prog) => $@"{UninstallKey}\{prog.Name}_is1";

    /// <summary>The parent of the first catalogue program's Inno InstallLocation, else null.</summary>
    public static string? GetParentFolderFromInnoEntries()
    {
        foreach (ProgramInfo prog in Constants.Programs)
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(InnoKey(prog));
            // Inno ends InstallLocation with a backslash, which GetDirectoryName would take for
            // the folder itself.
            if (key?.GetValue("InstallLocation") is string location)
            {
                return Path.GetDirectoryName(location.TrimEnd('\\'));
            }
        }
        return null;
    }

    public static void DeleteInnoEntry(ProgramInfo prog) =>
        Registry.CurrentUser.DeleteSubKeyTree(InnoKey(prog), throwOnMissingSubKey: false);

    public static void CreateUninstallEntry(ProgramInfo prog, string parentFolder)
    {
        string programFolder = Path.Combine(parentFolder, prog.ShortName);
        string keyPath = $@"{UninstallKey}\{prog.Name}";
        using RegistryKey key = Registry.CurrentUser.CreateSubKey(keyPath);
        key.SetValue("DisplayName", prog.Name);
        key.SetValue("InstallLocation", programFolder);
        key.SetValue("DisplayIcon", Path.Combine(programFolder, prog.Name + ".exe"));
        key.SetValue("NoModify", 1, RegistryValueKind.DWord);
        key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        // Removes the program folder, then this entry.
        key.SetValue("UninstallString",
            $"cmd.exe /c rmdir /s /q \"{programFolder}\" & reg delete \"HKCU\\{keyPath}\" /f");
    }

    public static bool IsDotNet48Installed()
    {
        using RegistryKey? key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full");
        // 528040 is the lowest Release value of .NET Framework 4.8.
        return key?.GetValue("Release") is int release && release >= 528040;
    }
}
