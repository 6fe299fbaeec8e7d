namespace Shared;

/// <summary>
/// install.ini ([Install] ParentFolder) and irSidekick.ini ([Member] MemberId, MemberName), both in
/// the Sidekick folder. Plain managed text, so that it works without the Win32 profile calls.
/// </summary>
public static class IniHelper
{
    private static string InstallIniPath => Path.Combine(Constants.DefaultParentFolder, "install.ini");
    private static string IrSidekickIniPath => Path.Combine(Constants.DefaultParentFolder, "irSidekick.ini");

    public static (string? MemberId, string? MemberName) ReadUserInfo() =>
        (ReadValue(IrSidekickIniPath, "Member", "MemberId"), ReadValue(IrSidekickIniPath, "Member", "MemberName"));

    /// <summary>Null when the file or the value is missing or blank.</summary>
    public static string? ReadParentFolderFromInstallIni()
    {
        string? folder = ReadValue(InstallIniPath, "Install", "ParentFolder");
        return string.IsNullOrWhiteSpace(folder) ? null : folder;
    }

    public static void WriteParentFolderToInstallIni(string parentFolder) =>
        File.WriteAllText(InstallIniPath, $"[Install]{Environment.NewLine}ParentFolder={parentFolder}{Environment.NewLine}");

    /// <summary>An existing file keeps the member details it has.</summary>
    public static void CreateIrSidekickIniIfMissing(string memberId, string memberName)
    {
        if (File.Exists(IrSidekickIniPath)) return;
        File.WriteAllText(IrSidekickIniPath,
            $"[Member]{Environment.NewLine}MemberId={memberId}{Environment.NewLine}MemberName={memberName}{Environment.NewLine}");
    }

    private static string? ReadValue(string path, string section, string key)
    {
        if (!File.Exists(path)) return null;
        string? current = null;
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.StartsWith('[') && line.EndsWith(']'))
            {
                current = line[1..^1].Trim();
                continue;
            }
            int equals = line.IndexOf('=');
            if (equals > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(line[..equals].Trim(), key, StringComparison.OrdinalIgnoreCase))
            {
                return line[(equals + 1)..].Trim();
            }
        }
        return null;
    }
}
