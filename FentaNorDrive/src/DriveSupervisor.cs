/*
 * Keeps an rclone mount of the "fentanor:" remote attached to a drive letter for the current user.
 * RegisterAutoStart adds a per-user Run entry and StartBackground launches the same executable,
 * both passing "--background". Run then checks every 15 seconds and starts rclone again whenever
 * the chosen letter has no root directory. Config, cache, letter file and log all live under the
 * local app data folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

internal static class DriveSupervisor
{
    private const string RunValue = "FentaNorDrive";

    /// <summary>
    /// CreateSubKey opens or creates the key; a null result skips the write.
    /// </summary>
    internal static void RegisterAutoStart(string baseDir)
    {
        string exe = Path.Combine(baseDir, "FentaNor-Drive.exe");
        using (RegistryKey run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run"))
        {
            if (run != null)
                run.SetValue(RunValue, Quote(exe) + " --background", RegistryValueKind.String);
        }
    }

    internal static void StartBackground(string baseDir)
    {
        string exe = Path.Combine(baseDir, "FentaNor-Drive.exe");
        Process.Start(new ProcessStartInfo(exe, "--background")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = baseDir
        });
    }

    internal static void Run()
    {
        bool created;
        // "Local\" scopes the mutex to the logon session; a caller that did not create it returns
        // at once, so one loop runs per session.
        using (Mutex mutex = new Mutex(true, "Local\\FentaNorDriveSupervisor", out created))
        {
            if (!created)
                return;

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            string dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FentaNor", "Drive");
            Directory.CreateDirectory(dataDir);
            string log = Path.Combine(dataDir, "drive.log");

            while (true)
            {
                try
                {
                    string conf = Path.Combine(dataDir, "fentanor.conf");
                    string rclone = Path.Combine(baseDir, "rclone.exe");
                    if (File.Exists(conf) && File.Exists(rclone))
                    {
                        string letterFile = Path.Combine(dataDir, "drive-letter.txt");
                        // A missing file gives "N:"; " x: " becomes "X:", while "XY:" or "1:"
                        // fails the check below and also becomes "N:".
                        string letter = File.Exists(letterFile) ? File.ReadAllText(letterFile).Trim().ToUpperInvariant() : "N:";
                        if (letter.Length != 2 || letter[1] != ':' || letter[0] < 'A' || letter[0] > 'Z')
                            letter = "N:";

                        // A missing root counts as unmounted; a drive that is still mounted is
                        // left alone.
                        if (!Directory.Exists(letter + @"\"))
                        {
                            string cache = Path.Combine(dataDir, "Cache");
                            string args = "mount fentanor: " + letter
                                + " --config " + Quote(conf)
                                + " --network-mode --volname " + Quote(@"\\FentaNor\Files")
                                + " --vfs-cache-mode writes --cache-dir " + Quote(cache)
                                + " --dir-cache-time 10s --poll-interval 0 --timeout 30s --contimeout 10s --retries 3 --retries-sleep 5s"
                                + " --log-file " + Quote(log) + " --log-level INFO";
                            // Disposing the handle leaves rclone running; the loop tracks it only
                            // through the drive root.
                            Process.Start(new ProcessStartInfo(rclone, args)
                            {
                                UseShellExecute = false,
                                CreateNoWindow = true,
                                WorkingDirectory = baseDir
                            })?.Dispose();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and swallowed so the loop continues; a failed log write is
                    // ignored too.
                    try { File.AppendAllText(log, DateTime.Now.ToString("s") + " supervisor: " + ex.Message + Environment.NewLine); }
                    catch { }
                }

                Thread.Sleep(15000);
            }
        }
    }

    private static string Quote(string value)
    {
        // Escapes embedded quotes, so a"b becomes "a\"b".
        return "\"" + value.Replace("\"", "\\\"") + "\"";
    }
}
