namespace Shared;

public class ProgramInfo
{
    /// <summary>The package, process and executable name: "irSidekick" + ShortName.</summary>
    public string Name { get; init; } = "";
    public string ShortName { get; init; } = "";
    public string Description { get; init; } = "";
}

public static class Constants
{
    /// <summary>
    /// The Sidekick folder: the default install folder, and where the utilities, install.ini and
    /// irSidekick.ini live whatever install folder is chosen.
    /// </summary>
    public static string DefaultParentFolder { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "irSidekick");

    public static List<ProgramInfo> Programs { get; } = new List<ProgramInfo>
    {
        new ProgramInfo { Name = "irSidekickLogbook", ShortName = "Logbook", Description = "Keeps a record of your sessions." },
        new ProgramInfo { Name = "irSidekickPlanner", ShortName = "Planner", Description = "Plans events and reminds you of them." },
        new ProgramInfo { Name = "irSidekickReports", ShortName = "Reports", Description = "Turns your records into printable reports." }
    };

    // Utilities are installed before any program, into the Sidekick folder.
    public static List<string> UtilityNames { get; } = new List<string> { "SidekickCommon", "SidekickUpdater" };

    /// <summary>
    /// Read on each use. The maker's address is not known here: the placeholder stands in until
    /// IRSIDEKICK_DOWNLOAD_URL names a server.
    /// </summary>
    public static string DownloadBaseUrl =>
        Environment.GetEnvironmentVariable("IRSIDEKICK_DOWNLOAD_URL") ?? "https://downloads.example.com/irsidekick";
}
