using Microsoft.Win32;
using System.Diagnostics;

namespace FentaNor.Tests;

public class SetupTests
{
    private static readonly string SearchPath = Environment.GetEnvironmentVariable("PATH")!;
    /// <summary>
    /// The folder the setup installs into.
    /// </summary>
    private static readonly string Installed = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FentaNor");

    private static bool InstalledAppRuns() => Programs.Sh("ps -eo args").Contains(Installed + "/FentaNor.exe");

    // Puts a Windows Installer on PATH that keeps its arguments in msiexec.log and ends with the code given.
    private static string Msiexec(int exitCode)
    {
        var folder = Programs.Temp();
        // A shell script under the installer's name. echo adds a newline, which the expected log
        // text includes.
        File.WriteAllText(Path.Combine(folder, "msiexec.exe"), $"#!/bin/sh\necho \"$@\" > {folder}/msiexec.log\nexit {exitCode}\n");
        Programs.Sh($"chmod +x {folder}/msiexec.exe");
        // Prefixed so this script is found first. Child processes inherit the changed PATH.
        Environment.SetEnvironmentVariable("PATH", folder + ":" + SearchPath);
        return Path.Combine(folder, "msiexec.log");
    }

    [Fact]
    public void Install_WritesTheProgramsShortcutAndProtocol_RunsTheDriverPackage_AndStartsTheApp() => Ui.Run(async _ =>
    {
        var msiexec = Msiexec(0);
        using var window = new SetupWindow();
        window.Show();
        window.Controls.OfType<Button>().Single().PerformClick();
        try
        {
            Assert.True(window.IsDisposed);
            // Everything built except the setup's own files and .pdb files must be installed, and
            // nothing else.
            Assert.Equal(Directory.GetFiles(Programs.Out).Select(Path.GetFileName).Where(f => !f.StartsWith("FentaNor-Setup.") && !f.EndsWith(".pdb")).OrderBy(f => f), Directory.GetFiles(Installed).Select(Path.GetFileName).OrderBy(f => f));
            Assert.True(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FentaNor.url")));
            using var command = Registry.CurrentUser.OpenSubKey(@"Software\Classes\fentanor\shell\open\command");
            Assert.Equal($"\"{Installed}/FentaNor.exe\" \"%1\"", command?.GetValue(""));
            Assert.Equal($"/i {Installed}/winfsp.msi /qn /norestart\n", File.ReadAllText(msiexec));
            await Ui.Until(InstalledAppRuns);
        }
        finally { Programs.Sh($"pkill -f {Installed}/"); }
    });

    [Fact]
    public async Task Silent_EndsTheWaitingApp_InstallsAndStartsItAgain()
    {
        // Undoes any script put on PATH by an earlier test.
        Environment.SetEnvironmentVariable("PATH", SearchPath);
        using var app = Programs.Start("FentaNor.exe", "");
        using (var setup = Programs.Start("FentaNor-Setup.exe", $"/silent /waitpid={app.Id}")) setup.WaitForExit();
        try
        {
            Assert.True(app.WaitForExit(5000));
            Assert.True(File.Exists(Path.Combine(Installed, "FentaNor-Drive.exe")));
            await Ui.Until(InstalledAppRuns);
        }
        finally { Programs.Sh($"pkill -f {Installed}/"); }
    }

    [Fact]
    public void Silent_WithoutAPid_WaitsInstead_AndReportsAFailure() => Ui.Run(ui =>
    {
        Msiexec(1);
        var clock = Stopwatch.StartNew();
        // Runs the setup in this process. "app" is no process id, so it must wait instead, and the
        // failing installer must produce a message.
        typeof(SetupWindow).Assembly.EntryPoint!.Invoke(null, new object[] { new[] { "/silent", "/waitpid=app" } });
        Assert.True(clock.ElapsedMilliseconds >= 1500);
        Assert.StartsWith("FentaNor 자동 업데이트: ", ui.Messages.Single());
        Assert.False(InstalledAppRuns());
        return Task.CompletedTask;
    });
}
