namespace Shared;

public static class Logger
{
    private static readonly object Sync = new object();
    private static string? _logPath;

    /// <summary>
    /// The log is {folder}\Logs\{appName}.log: under Logs, so that CopySidekickFiles leaves it.
    /// </summary>
    public static void Initialise(string appName, string folder) =>
        _logPath = Path.Combine(folder, "Logs", appName + ".log");

    // Nothing is written before Initialise. The lock keeps lines from several threads whole.
    public static void Log(string message)
    {
        if (_logPath is null) return;
        lock (Sync)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_logPath)!);
            File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
    }

    public static void LogException(string context, Exception ex) => Log($"{context}: {ex}");
}
