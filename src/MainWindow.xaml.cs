/*
 * Lets the user pick a folder, runs asplint.exe on it as a child process that writes an HTML
 * report to the temp folder, shows progress parsed from the linter's standard error, and then
 * opens the report in the default browser. ScanButton_Click validates the folder, locks the UI and
 * sets the output path before awaiting RunScanAsync. Any exception from the scan is shown in a
 * message box and the UI is reset. The isScanning flag is shared by all the click handlers and
 * stops them from re-entering while a scan is in progress.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;

namespace ASPLintUI;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set to true when a scan starts and cleared only in ResetUI, so after a successful scan both
    /// Browse and Scan keep returning early until Reset is clicked.
    /// </summary>
    private bool isScanning;
    private string selectedPath = "";
    private string outputPath = "";

    public MainWindow()
    {
        InitializeComponent();
    }

    private void BrowseButton_Click(object sender, RoutedEventArgs e)
    {
        if (isScanning) return;

        var dialog = new OpenFolderDialog
        {
            Title = "Select the ASP project directory to scan"
        };
        
        if (dialog.ShowDialog() == true)
        {
            selectedPath = dialog.FolderName;
            PathTextBox.Text = selectedPath;
        }
    }

    /// <summary>
    /// Because this handler is async void, the try/catch below is the only place a scan failure is
    /// handled.
    /// </summary>
    private async void ScanButton_Click(object sender, RoutedEventArgs e)
    {
        if (isScanning) return;

        if (string.IsNullOrEmpty(selectedPath))
        {
            MessageBox.Show("Please select a project directory first.", "No Directory Selected", 
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (!Directory.Exists(selectedPath))
        {
            MessageBox.Show("The selected directory does not exist.", "Invalid Directory", 
                MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // Start scanning
        isScanning = true;
        ScanButton.IsEnabled = false;
        BrowseButton.IsEnabled = false;
        ProgressBar.Value = 0;
        ProgressPanel.Visibility = Visibility.Visible;
        StatusLabel.Text = "Starting scan...";
        
        // The timestamp has one-second resolution, so two scans started within the same second
        // would target the same file name.
        outputPath = Path.Combine(Path.GetTempPath(), $"asplint-report-{DateTime.Now:yyyyMMddHHmmss}.html");

        try
        {
            // This catch also receives the missing-report exception thrown at the end of
            // RunScanAsync, because that code runs on the UI thread and Dispatcher.Invoke rethrows
            // it.
            await RunScanAsync();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Scan failed: {ex.Message}", "Error", 
                MessageBoxButton.OK, MessageBoxImage.Error);
            ResetUI();
        }
    }

    private async Task RunScanAsync()
    {
        string exePath = FindASPLintExe();
        if (string.IsNullOrEmpty(exePath))
        {
            throw new FileNotFoundException("Could not find asplint.exe. Make sure it's installed correctly.");
        }

        // ArgumentList passes each item as a separate argument, so a selected path containing
        // spaces needs no manual quoting. Redirecting output requires UseShellExecute to be false.
        var startInfo = new ProcessStartInfo
        {
            FileName = exePath,
            ArgumentList = { "--format=html", $"--output={outputPath}", selectedPath },
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };

        using var process = new Process { StartInfo = startInfo };
        process.Start();

        // Standard output is not shown, but it is drained, so a linter that fills the pipe
        // doesn't block and never exit.
        var outputTask = process.StandardOutput.BaseStream.CopyToAsync(Stream.Null);

        // Read output asynchronously to get progress info
        var progressRegex = new Regex(@"(\d+)%\s*\((\d+)/(\d+)\)");
        
        // Standard error is read in 256-character chunks, and both CR and LF end a line. Progress
        // lines that are redrawn in place with a carriage return are therefore parsed one at a
        // time. For example, "42% (21/50)" gives percent 42, current "21" and total "50". The
        // empty strings left between CR and LF don't match and are skipped.
        var errorTask = Task.Run(async () =>
        {
            char[] buffer = new char[256];
            var lineBuffer = new System.Text.StringBuilder();
            
            int charsRead;
            while ((charsRead = await process.StandardError.ReadAsync(buffer, 0, buffer.Length)) > 0)
            {
                for (int i = 0; i < charsRead; i++)
                {
                    if (buffer[i] == '\r' || buffer[i] == '\n')
                    {
                        var line = lineBuffer.ToString();
                        lineBuffer.Clear();
                        
                        var match = progressRegex.Match(line);
                        if (match.Success && int.TryParse(match.Groups[1].Value, out int percent))
                        {
                            string current = match.Groups[2].Value;
                            string total = match.Groups[3].Value;
                            
                            // WPF controls may only be touched on the UI thread, so updates are
                            // marshalled there. Invoke blocks this reader until the update has
                            // run. The percentage is capped at 100.
                            Dispatcher.Invoke(() =>
                            {
                                ProgressBar.Value = Math.Min(percent, 100);
                                ProgressText.Text = $"{Math.Min(percent, 100)}%";
                                StatusLabel.Text = $"Analyzing file {current} of {total}...";
                            });
                        }
                    }
                    else
                    {
                        lineBuffer.Append(buffer[i]);
                    }
                }
            }
        });

        // The exit code is not read. Success is decided later only by whether the report file
        // exists.
        await process.WaitForExitAsync();
        // Both readers finish first, so no late progress update overwrites the final status.
        await Task.WhenAll(outputTask, errorTask);

        Dispatcher.Invoke(() =>
        {
            ProgressBar.Value = 100;
            ProgressText.Text = "100%";
            
            // UseShellExecute hands the .html path to the shell, which opens it with the default
            // associated program.
            if (File.Exists(outputPath))
            {
                StatusLabel.Text = "Report generated successfully! Opening in browser...";
                
                // Open the HTML report
                Process.Start(new ProcessStartInfo
                {
                    FileName = outputPath,
                    UseShellExecute = true
                });
                
                // Hide the Scan button and show Reset
                ScanButton.Visibility = Visibility.Collapsed;
                ResetButton.Visibility = Visibility.Visible;
                StatusLabel.Text = "Report opened in your default browser.";
            }
            else
            {
                // This propagates out of RunScanAsync to ScanButton_Click, which shows the message
                // and calls ResetUI.
                throw new Exception("Report was not generated. Check that the project directory contains ASP files.");
            }
        });
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        ResetUI();
    }

    /// <summary>
    /// Clears selectedPath as well, so the user must browse again before the next scan.
    /// </summary>
    private void ResetUI()
    {
        isScanning = false;
        selectedPath = "";
        PathTextBox.Text = "";
        ProgressBar.Value = 0;
        ProgressText.Text = "0%";
        ProgressPanel.Visibility = Visibility.Collapsed;
        StatusLabel.Text = "Select a project directory and click Scan to begin analysis.";
        ScanButton.Visibility = Visibility.Visible;
        ScanButton.IsEnabled = true;
        BrowseButton.IsEnabled = true;
        ResetButton.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Searches in order: the folder of the running executable, then each entry of PATH split on
    /// semicolons, then three fixed install locations. The first existing file wins, and an empty
    /// string means not found, which RunScanAsync turns into a FileNotFoundException. An empty PATH
    /// entry makes Path.Combine yield a bare "asplint.exe", which is resolved relative to the
    /// current directory.
    /// </summary>
    private string FindASPLintExe()
    {
        // Look for asplint.exe in the same directory as the UI executable
        string? uiPath = Path.GetDirectoryName(Environment.ProcessPath);
        if (uiPath != null)
        {
            string exePath = Path.Combine(uiPath, "asplint.exe");
            if (File.Exists(exePath)) return exePath;
        }

        // Also check PATH
        string? pathEnv = Environment.GetEnvironmentVariable("PATH");
        if (pathEnv != null)
        {
            foreach (var path in pathEnv.Split(';'))
            {
                string exePath = Path.Combine(path.Trim(), "asplint.exe");
                if (File.Exists(exePath)) return exePath;
            }
        }

        // Check common installation paths
        string[] possiblePaths = {
            @"C:\Program Files\ASPLint\asplint.exe",
            @"C:\Program Files (x86)\ASPLint\asplint.exe",
            @"C:\Tools\asplint.exe"
        };

        foreach (var path in possiblePaths)
        {
            if (File.Exists(path)) return path;
        }

        return "";
    }
}
