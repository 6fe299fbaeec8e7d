using System.Diagnostics;

namespace Shared;

public static class ProcessHelper
{
    /// <summary>The running processes named after a catalogue program; the wizard is not one.</summary>
    public static List<Process> FindRunningIrSidekickProcesses()
    {
        List<Process> running = new List<Process>();
        foreach (ProgramInfo prog in Constants.Programs)
        {
            running.AddRange(Process.GetProcessesByName(prog.Name));
        }
        return running;
    }

    // Only asks: each program may save its work first, so the wizard keeps polling until they exit.
    public static void SendCloseToAll(List<Process> processes)
    {
        foreach (Process process in processes)
        {
            process.CloseMainWindow();
        }
    }

    public static bool AnyIrSidekickRunning() => FindRunningIrSidekickProcesses().Count > 0;
}
