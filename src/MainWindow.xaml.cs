/*
 * Runs a step-by-step installer window that downloads and sets up the selected irSidekick
 * programs. The constructor asks running irSidekick processes to close, starts a 2-second timer
 * that watches for them, fills the program list, and resolves the install folder and member
 * details. The user moves through EULA, member, selection and progress panels, and a .NET step
 * only if it is needed. The panels are switched by ShowStep, and `_parentFolder` carries the
 * chosen folder through to the installation. RunInstallation downloads the shared utilities first,
 * then each selected program, and stops at the first failure.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using Shared;

namespace irSidekickDeploy;

/// <summary>
/// One row in the program list. Only IsSelected raises PropertyChanged, so the checkbox binding
/// tracks it, while the other properties are set once when the row is created.
/// </summary>
public class ProgramSelectItem : INotifyPropertyChanged
{
    public string ShortName { get; init; } = "";
    public string Description { get; init; } = "";
    public ProgramInfo ProgramInfo { get; init; } = null!;

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        // Raises the event on every assignment, even when the value does not change.
        set { _isSelected = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

public partial class MainWindow : Window
{
    /// <summary>
    /// Polls for running irSidekick processes while the EULA panel is shown. Leaving that panel
    /// with Next stops it, and Back from the member panel starts it again.
    /// </summary>
    private readonly DispatcherTimer _processCheckTimer;
    /// <summary>
    /// Set by ResolveParentFolder, then overwritten with the text box value when Install is
    /// clicked.
    /// </summary>
    private string _parentFolder = Constants.DefaultParentFolder;

    public MainWindow()
    {
        InitializeComponent();

        // Close any running irSidekick programs first.
        List<Process> running = ProcessHelper.FindRunningIrSidekickProcesses();
        // The timer started below keeps checking after this, so the EULA Next button stays
        // disabled until no irSidekick process is found.
        if (running.Count > 0)
        {
            ProcessHelper.SendCloseToAll(running);
        }

        // Start the process monitoring timer.
        _processCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _processCheckTimer.Tick += ProcessCheckTimer_Tick;
        _processCheckTimer.Start();

        // Populate program list.
        ProgramListBox.ItemsSource = Constants.Programs.Select(p => new ProgramSelectItem
        {
            ShortName = p.ShortName,
            Description = p.Description,
            ProgramInfo = p,
            IsSelected = false // Default to unchecked.
        }).ToList();

        // Resolve default install folder.
        ResolveParentFolder();
        // The user may edit this box, and BtnInstall_Click reads it back as the final folder.
        TxtInstallFolder.Text = _parentFolder;

        // Pre-fill member info if available.
        (string? memberId, string? memberName) = IniHelper.ReadUserInfo();
        // A stored value replaces the field only when it is not blank, so empty ini entries leave
        // the boxes untouched.
        if (!string.IsNullOrWhiteSpace(memberId))
            TxtMemberId.Text = memberId;
        if (!string.IsNullOrWhiteSpace(memberName))
            TxtMemberName.Text = memberName;

        // Set up Waiting label.
        UpdateWaitingState();

        // Initialise logger.
        Logger.Initialise("irSidekickDeploy", _parentFolder);
    }

    /// <summary>
    /// Uses the first source that returns non-null, in this order: Inno registry entries, then
    /// install.ini, then the default. Only null counts as missing, so an empty string from a helper
    /// would be used as it is.
    /// </summary>
    private void ResolveParentFolder()
    {
        // Try existing Inno installer entries.
        string? fromInno = RegistryHelper.GetParentFolderFromInnoEntries();
        if (fromInno is not null)
        {
            _parentFolder = fromInno;
            return;
        }

        // Fall back to install.ini.
        string? fromIni = IniHelper.ReadParentFolderFromInstallIni();
        if (fromIni is not null)
        {
            _parentFolder = fromIni;
            return;
        }

        _parentFolder = Constants.DefaultParentFolder;
    }

    /// <summary>
    /// Runs every 2 seconds on the UI thread, because DispatcherTimer raises Tick on the
    /// dispatcher.
    /// </summary>
    private void ProcessCheckTimer_Tick(object? sender, EventArgs e) => UpdateWaitingState();

    /// <summary>
    /// Shows the waiting label while any process is found, with a tooltip listing their names
    /// joined by ", ". It then re-evaluates the Next button, which also depends on this state.
    /// </summary>
    private void UpdateWaitingState()
    {
        List<Process> running = ProcessHelper.FindRunningIrSidekickProcesses();
        WaitingText.Visibility = running.Count > 0 ? Visibility.Visible : Visibility.Hidden;
        WaitingText.ToolTip = running.Count > 0
            ? string.Join(", ", running.Select(p => p.ProcessName))
            : null;
        UpdateEulaNextButton();
    }

    // --- EULA ---

    private void EulaScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        ScrollViewer sv = (ScrollViewer)sender;
        // Allows 5 pixels of slack at the bottom. Once enabled, the checkbox is never disabled
        // again by scrolling back up.
        if (sv.VerticalOffset >= sv.ScrollableHeight - 5)
        {
            EulaCheckbox.IsEnabled = true;
        }
    }

    private void EulaCheckbox_Changed(object sender, RoutedEventArgs e) => UpdateEulaNextButton();

    private void UpdateEulaNextButton()
    {
        // IsChecked is a nullable bool, so only an explicit true counts.
        BtnEulaNext.IsEnabled = EulaCheckbox.IsChecked == true && !ProcessHelper.AnyIrSidekickRunning();
    }

    private void BtnEulaNext_Click(object sender, RoutedEventArgs e)
    {
        // Checks again at click time because up to 2 seconds may have passed since the last tick.
        // If something is still running, the label is refreshed and the user stays on this step.
        if (ProcessHelper.AnyIrSidekickRunning())
        {
            UpdateWaitingState();
            return;
        }
        // Stops polling once past the EULA.
        _processCheckTimer.Stop();
        ShowStep(PanelMember);
    }

    // --- Member ---

    private void MemberFields_Changed(object sender, TextChangedEventArgs e)
    {
        // Both fields must contain non-whitespace text before Next is enabled.
        BtnMemberNext.IsEnabled =
            !string.IsNullOrWhiteSpace(TxtMemberId.Text) &&
            !string.IsNullOrWhiteSpace(TxtMemberName.Text);
    }

    private void BtnMemberBack_Click(object sender, RoutedEventArgs e)
    {
        // Resumes polling because the EULA step depends on no process running.
        _processCheckTimer.Start();
        ShowStep(PanelEula);
    }

    private void BtnMemberNext_Click(object sender, RoutedEventArgs e)
    {
        // The Next button already rules out blank input. char.IsDigit accepts any Unicode decimal
        // digit, not only 0–9.
        if (!TxtMemberId.Text.Trim().All(char.IsDigit))
        {
            MessageBox.Show("Member ID must be numeric.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ShowStep(PanelSelect);
    }

    // --- Select ---

    private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        // Uses the WinForms folder dialog and opens it at the folder currently in the text box.
        System.Windows.Forms.FolderBrowserDialog dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = "Select irSidekick installation folder",
            SelectedPath = TxtInstallFolder.Text,
            ShowNewFolderButton = true
        };
        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            TxtInstallFolder.Text = dialog.SelectedPath;
        }
    }

    private void BtnSelectBack_Click(object sender, RoutedEventArgs e) => ShowStep(PanelMember);

    private async void BtnInstall_Click(object sender, RoutedEventArgs e)
    {
        // Stored before validation so that RunInstallation and the registry and shortcut helpers
        // all use the user's choice.
        _parentFolder = TxtInstallFolder.Text.Trim();
        if (string.IsNullOrWhiteSpace(_parentFolder))
        {
            MessageBox.Show("Please specify an install folder.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // This cast depends on the constructor having set ItemsSource to a List.
        List<ProgramSelectItem> selectedPrograms = ((List<ProgramSelectItem>)ProgramListBox.ItemsSource)
            .Where(p => p.IsSelected)
            .ToList();

        if (selectedPrograms.Count == 0)
        {
            MessageBox.Show("Please select at least one program to install.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Switches to the progress panel before awaiting so that log output is visible while the
        // installation runs.
        ShowStep(PanelProgress);
        await RunInstallation(selectedPrograms);
    }

    // --- Installation ---

    private async Task RunInstallation(List<ProgramSelectItem> selectedPrograms)
    {
        // Any helper that returns false ends the run through FailAndStop, and any exception is
        // caught below. In both cases the later steps and the .NET check are skipped.
        try
        {
            LogProgress("Creating install configuration...");

            // Create install folder and Sidekick folder.
            Directory.CreateDirectory(_parentFolder);
            // The default folder is always created because the utilities extract there, whatever
            // install folder was chosen.
            Directory.CreateDirectory(Constants.DefaultParentFolder);

            // Write parent folder to install.ini.
            IniHelper.WriteParentFolderToInstallIni(_parentFolder);

            // Create irSidekick.ini if missing.
            IniHelper.CreateIrSidekickIniIfMissing(TxtMemberId.Text.Trim(), TxtMemberName.Text.Trim());

            // Download and install utilities.
            LogProgress("Downloading utility programs...");
            TxtOverallStatus.Text = "Downloading utilities...";
            OverallProgress.Value = 5;

            // Utilities are fetched in order, and the first failure aborts the whole installation
            // before any program is installed.
            foreach (string utilName in Constants.UtilityNames)
            {
                LogProgress($"  Downloading {utilName}...");
                (bool ok, string error) = await DownloadHelper.DownloadAndExtractAsync(
                    utilName, Constants.DefaultParentFolder,
                    new Progress<(double, string)>(p =>
                    {
                        // The progress report may arrive off the UI thread, so Dispatcher.Invoke
                        // is used before touching controls. Item1 is scaled by 100, so 0.42 shows
                        // as 42.
                        Dispatcher.Invoke(() =>
                        {
                            TxtProgramStatus.Text = p.Item2;
                            ProgramProgress.Value = p.Item1 * 100;
                        });
                    }));

                if (!ok)
                {
                    LogProgress($"  FAILED to download {utilName}: {error}");
                    FailAndStop(error);
                    return;
                }
            }

            // Download and install selected programs.
            int totalPrograms = selectedPrograms.Count;
            for (int i = 0; i < totalPrograms; i++)
            {
                ProgramInfo prog = selectedPrograms[i].ProgramInfo;
                // Programs share the range from 10 to 100. For example, with 3 programs the starts
                // are 10, 40 and 70, and the completion step sets 100.
                double overallStart = 10 + (double)i / totalPrograms * 90;

                TxtOverallStatus.Text = $"Installing {prog.ShortName} ({i + 1} of {totalPrograms})...";
                OverallProgress.Value = overallStart;

                LogProgress($"Installing irSidekick{prog.ShortName}...");
                // Each program extracts into its own subfolder of the parent folder, named by
                // ShortName.
                string progFolder = Path.Combine(_parentFolder, prog.ShortName);

                (bool result, string errorMsg) = await DownloadHelper.DownloadAndExtractAsync(
                    prog.Name, progFolder,
                    new Progress<(double, string)>(p =>
                    {
                        Dispatcher.Invoke(() =>
                        {
                            TxtProgramStatus.Text = p.Item2;
                            ProgramProgress.Value = p.Item1 * 100;
                        });
                    }));

                if (!result)
                {
                    LogProgress($"  FAILED to download irSidekick{prog.ShortName}: {errorMsg}");
                    FailAndStop(errorMsg);
                    return;
                }

                // Copy shared Sidekick files into the program folder.
                DownloadHelper.CopySidekickFiles(progFolder);

                // Ensure desktop shortcut exists.
                ShortcutHelper.EnsureDesktopShortcut(prog, _parentFolder);
                // For each program, after extraction and file copy, the code ensures a shortcut,
                // removes the Inno entry, and writes the uninstall entry, in that order.
                LogProgress("  Desktop shortcut ensured");

                // Remove old Inno registry entry.
                RegistryHelper.DeleteInnoEntry(prog);

                // Create/update uninstall registry entry.
                RegistryHelper.CreateUninstallEntry(prog, _parentFolder);

                LogProgress($"  irSidekick{prog.ShortName} installed successfully");
            }

            // Complete.
            OverallProgress.Value = 100;
            // Reached only when every utility and program succeeded.
            ProgramProgress.Value = 100;
            TxtOverallStatus.Text = "Installation complete!";
            TxtProgramStatus.Text = "";
            ProgressTitle.Text = "Installation Complete";
            LogProgress("All selected programs installed successfully.");
            Logger.Log("Deployment completed successfully");
        }
        catch (Exception ex)
        {
            // Returning here skips the .NET check below, so a failed run never shows that panel.
            Logger.LogException("RunInstallation", ex);
            LogProgress($"ERROR: {ex.Message}");
            FailAndStop($"An unexpected error occurred: {ex.Message}");
            return;
        }

        // Check .NET Framework 4.8.
        if (!RegistryHelper.IsDotNet48Installed())
        {
            // On this path the Close button stays disabled, and the user finishes from the .NET
            // panel.
            Logger.Log(".NET Framework 4.8 not detected, showing installation prompt");
            ShowStep(PanelDotNet);
        }
        else
        {
            BtnClose.IsEnabled = true;
        }
    }

    private async void BtnDotNetInstall_Click(object sender, RoutedEventArgs e)
    {
        // Disabled so the download cannot be started twice while it is in progress.
        BtnDotNetInstall.IsEnabled = false;
        BtnDotNetInstall.Content = "Downloading...";

        // Uses a fixed name in the temp folder, so each attempt overwrites the previous download.
        string tempPath = Path.Combine(Path.GetTempPath(), "ndp48-web.exe");

        try
        {
            Logger.Log("Downloading .NET Framework 4.8 web installer...");
            using HttpClient client = new HttpClient();
            // Reads the whole installer into memory before writing it to disk.
            byte[] data = await client.GetByteArrayAsync("https://go.microsoft.com/fwlink/?LinkId=2085155");
            await File.WriteAllBytesAsync(tempPath, data);

            Logger.Log($"Installer downloaded to {tempPath}, launching...");
            Process.Start(new ProcessStartInfo
            {
                FileName = tempPath,
                UseShellExecute = true
            });

            // Close our application to prevent re-run from making changes.
            Logger.Log("Installer launched, closing irSidekickDeploy");
            // Shuts down after launching the installer, so this app does not run again alongside
            // it.
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Logger.LogException("BtnDotNetInstall_Click", ex);
            // Restores the button so the user can retry after the error message.
            BtnDotNetInstall.Content = "Install Now";
            BtnDotNetInstall.IsEnabled = true;
            MessageBox.Show(
                $"Failed to download the installer: {ex.Message}\n\nPlease visit microsoft.com to download .NET Framework 4.8 manually.",
                "Download Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Shows the error, logs it and enables Close. Steps already completed are left in place.
    /// </summary>
    private void FailAndStop(string message)
    {
        MessageBox.Show(message, "Installation Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        Logger.Log($"Installation failed: {message}");
        BtnClose.IsEnabled = true;
        ProgressTitle.Text = "Installation Failed";
    }

    /// <summary>
    /// Writes to both the log file and the on-screen log. Dispatcher.Invoke lets this be called
    /// from any thread.
    /// </summary>
    private void LogProgress(string message)
    {
        Logger.Log(message);
        Dispatcher.Invoke(() =>
        {
            TxtProgressLog.AppendText(message + Environment.NewLine);
            TxtProgressLog.ScrollToEnd();
        });
    }

    // --- Navigation ---

    private void ShowStep(Grid panel)
    {
        // Hides all five panels before showing the requested one, so any new panel must also be
        // added here.
        PanelEula.Visibility = Visibility.Hidden;
        PanelMember.Visibility = Visibility.Hidden;
        PanelSelect.Visibility = Visibility.Hidden;
        PanelProgress.Visibility = Visibility.Hidden;
        PanelDotNet.Visibility = Visibility.Hidden;
        panel.Visibility = Visibility.Visible;
    }

    // --- Cancel / Close ---

    private void BtnCancel_Click(object sender, RoutedEventArgs e)
    {
        // Asks for confirmation and closes only on Yes.
        MessageBoxResult result = MessageBox.Show(
            "Are you sure you want to cancel?",
            "Cancel", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            Logger.Log("User cancelled deployment");
            Close();
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    // --- EULA loading ---

    public static string EulaContent { get; } = LoadEulaText();

    /// <summary>
    /// Runs once, when the class's static members are first initialised. It reads the EULA from the
    /// application's resources and returns fallback text if the resource is not found.
    /// </summary>
    private static string LoadEulaText()
    {
        System.Windows.Resources.StreamResourceInfo? resource = Application.GetResourceStream(
            new Uri("pack://application:,,,/Resources/EULA"));
        if (resource is null) return "EULA text not found.";
        using StreamReader reader = new StreamReader(resource.Stream);
        return reader.ReadToEnd();
    }
}
