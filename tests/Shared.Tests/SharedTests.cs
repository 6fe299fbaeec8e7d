/*
 * Tests the Shared helpers against real files, a loopback HTTP server, a live process and the log
 * file. The ini and copy tests write into the one Sidekick folder from Constants, while other
 * tests use fresh temporary folders from NewFolder. The download test points DownloadBaseUrl at
 * its own listener by setting IRSIDEKICK_DOWNLOAD_URL for the process before calling
 * DownloadAndExtractAsync.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;

using Xunit;

namespace Shared.Tests;

/// <summary>
/// The Sidekick folder lies under XDG_DATA_HOME, which the test command points at a new folder.
/// All tests stand in one class, so that those sharing that folder don't run in parallel.
/// </summary>
public class SharedTests
{
    private static string NewFolder()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        return folder;
    }

    // --- Ini ---

    [Fact]
    public void MemberDetails_AreKeptOnceWritten()
    {
        // The wizard creates the Sidekick folder before writing.
        Directory.CreateDirectory(Constants.DefaultParentFolder);
        // File.Delete does not throw on a missing file, so each run starts with no irSidekick.ini
        // whatever an earlier run left.
        File.Delete(Path.Combine(Constants.DefaultParentFolder, "irSidekick.ini"));
        Assert.Equal((null, null), IniHelper.ReadUserInfo());

        IniHelper.CreateIrSidekickIniIfMissing("1234", "Ann Example");
        // The file now exists, so this second call writes nothing and the first details stay.
        IniHelper.CreateIrSidekickIniIfMissing("5678", "Someone Else");

        Assert.Equal(("1234", "Ann Example"), IniHelper.ReadUserInfo());
    }

    [Fact]
    public void InstallFolder_IsReadBackAndNullWhenMissingOrBlank()
    {
        Directory.CreateDirectory(Constants.DefaultParentFolder);
        File.Delete(Path.Combine(Constants.DefaultParentFolder, "install.ini"));
        Assert.Null(IniHelper.ReadParentFolderFromInstallIni());

        // The line reads "ParentFolder= ", which ReadValue trims to an empty string, so the blank
        // check returns null.
        IniHelper.WriteParentFolderToInstallIni(" ");
        Assert.Null(IniHelper.ReadParentFolderFromInstallIni());

        // The space in the folder name checks that the value is read back whole, since ReadValue
        // trims only its ends.
        string folder = Path.Combine(Path.GetTempPath(), "Sidekick Programs");
        IniHelper.WriteParentFolderToInstallIni(folder);
        Assert.Equal(folder, IniHelper.ReadParentFolderFromInstallIni());
    }

    // --- Download ---

    private sealed class ProgressRecorder : IProgress<(double, string)>
    {
        public List<double> Fractions { get; } = new List<double>();
        public void Report((double, string) value) => Fractions.Add(value.Item1);
    }

    [Fact]
    public async Task Download_ExtractsServedZip_AndFailsQuietlyOnMissingName()
    {
        byte[] zipBytes;
        using (MemoryStream zipData = new MemoryStream())
        {
            // Disposing the archive writes the zip's central directory; leaveOpen keeps zipData
            // usable for ToArray afterwards.
            using (ZipArchive archive = new ZipArchive(zipData, ZipArchiveMode.Create, leaveOpen: true))
            using (StreamWriter writer = new StreamWriter(archive.CreateEntry("tool.txt").Open()))
            {
                writer.Write("tool");
            }
            zipBytes = zipData.ToArray();
        }

        // Binding to port 0 lets the system pick a free port, which is released so that
        // HttpListener can take it.
        TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using HttpListener listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Task serving = Task.Run(async () =>
        {
            // Exactly two requests are answered, one for each download below, so awaiting serving
            // ends once both are done.
            for (int i = 0; i < 2; i++)
            {
                HttpListenerContext context = await listener.GetContextAsync();
                if (context.Request.Url!.AbsolutePath == "/SidekickCommon.zip")
                {
                    context.Response.ContentLength64 = zipBytes.Length;
                    await context.Response.OutputStream.WriteAsync(zipBytes);
                }
                else
                {
                    // The 404 makes EnsureSuccessStatusCode throw, and DownloadAndExtractAsync
                    // returns that exception's message, which names the status code.
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        });
        Environment.SetEnvironmentVariable("IRSIDEKICK_DOWNLOAD_URL", $"http://127.0.0.1:{port}");

        // The Logbook subfolder does not exist yet, so this also checks that extraction creates
        // it.
        string folder = Path.Combine(NewFolder(), "Logbook");
        ProgressRecorder progress = new ProgressRecorder();
        (bool ok, string error) = await DownloadHelper.DownloadAndExtractAsync("SidekickCommon", folder, progress);
        Assert.True(ok, error);
        Assert.Equal("tool", File.ReadAllText(Path.Combine(folder, "tool.txt")));
        // The last report is the "Extracting" one, with fraction 1, whatever the download reports
        // came to.
        Assert.Equal(1, progress.Fractions[^1]);

        (bool missingOk, string missingError) = await DownloadHelper.DownloadAndExtractAsync("Nothing", folder, progress);
        Assert.False(missingOk);
        Assert.Contains("404", missingError);
        await serving;
    }

    [Fact]
    public void CopySidekickFiles_CopiesSidekickFolderFilesIntoProgramFolder()
    {
        Directory.CreateDirectory(Constants.DefaultParentFolder);
        File.WriteAllText(Path.Combine(Constants.DefaultParentFolder, "common.txt"), "shared");
        string programFolder = NewFolder();

        DownloadHelper.CopySidekickFiles(programFolder);

        Assert.Equal("shared", File.ReadAllText(Path.Combine(programFolder, "common.txt")));
    }

    // --- Processes ---

    [Fact]
    public void RunningSuiteProgram_IsFoundUntilItExits()
    {
        string copy = Path.Combine(NewFolder(), Constants.Programs[0].Name);
        // Running a copy of sleep under the first program's Name gives a process with that name
        // for GetProcessesByName to find.
        File.Copy("/bin/sleep", copy);
        using Process process = Process.Start(copy, "30");
        try
        {
            Assert.Contains(ProcessHelper.FindRunningIrSidekickProcesses(), p => p.Id == process.Id);
            Assert.True(ProcessHelper.AnyIrSidekickRunning());
        }
        finally
        {
            // Kill and WaitForExit run even when an assertion fails, so no process outlives the
            // test.
            process.Kill();
            process.WaitForExit();
        }
        Assert.DoesNotContain(ProcessHelper.FindRunningIrSidekickProcesses(), p => p.Id == process.Id);
    }

    // --- Logger ---

    [Fact]
    public void Logger_WritesLinesAndExceptions()
    {
        string folder = NewFolder();
        // Before this call Log writes nothing; the Logs subfolder is created by the first Log.
        Logger.Initialise("Tests", folder);

        Logger.Log("first line");
        Logger.LogException("Context", new InvalidOperationException("went wrong"));

        string log = File.ReadAllText(Path.Combine(folder, "Logs", "Tests.log"));
        Assert.Contains("first line", log);
        // LogException writes the exception's ToString, which begins with its type name and
        // message.
        Assert.Contains("Context: System.InvalidOperationException: went wrong", log);
    }
}
