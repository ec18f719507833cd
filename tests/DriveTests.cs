using FentaNor.Desktop;
using Microsoft.Win32;
using System.Diagnostics;

namespace FentaNor.Tests;

public class DriveTests
{
    // A folder with hello.txt in it, for a remote to serve.
    private static string Files()
    {
        // Each call makes a new folder, so every remote serves its own copy of hello.txt.
        var files = Programs.Temp();
        File.WriteAllText(Path.Combine(files, "hello.txt"), "hi");
        return files;
    }

    /// <summary>
    /// An alias remote that serves the folder from Files(). Each call points at a different folder.
    /// </summary>
    private static string Remote() => $"[fentanor]\ntype = alias\nremote = {Files()}\n";

    // A folder with the programs as they are installed, and a home whose Drive folder holds the
    // given conf and drive letter.
    private static (string Folder, string Home, string Data) Installed(string? letter, string? conf)
    {
        var folder = Programs.Temp();
        // The programs run from a copy, so each supervisor's working folder, and the drive names
        // made in it, belong to that test alone.
        foreach (var file in Directory.GetFiles(Programs.Out)) File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
        var home = Programs.Temp();
        var data = Path.Combine(home, ".local/share/FentaNor/Drive");
        Directory.CreateDirectory(data);
        // A null letter or conf leaves that file absent.
        if (letter != null) File.WriteAllText(Path.Combine(data, "drive-letter.txt"), letter);
        if (conf != null) File.WriteAllText(Path.Combine(data, "fentanor.conf"), conf);
        return (folder, home, data);
    }

    /// <summary>
    /// The supervisor gets the copy as its working folder and the test home as HOME, so its mounts
    /// appear as names like "P:\" inside drive.Folder.
    /// </summary>
    private static Process Supervise((string Folder, string Home, string Data) drive) => Programs.Start("FentaNor-Drive.exe", "--background", drive.Folder, drive.Home);

    // Ends the programs started from the folder, and the mounts of its rclone.exe.
    private static void Stop(string folder) => Programs.Sh($"pkill -f '{folder}/'");

    [Fact]
    public async Task Background_MountsTheRemoteAtItsLetter()
    {
        var drive = Installed("P:", Remote());
        using var supervisor = Supervise(drive);
        try { await Ui.Until(() => File.Exists(Path.Combine(drive.Folder, "P:\\", "hello.txt"))); }
        finally { Stop(drive.Folder); }
    }

    [Fact]
    public async Task Background_FallsBackToN_LeavesAPresentDrive_WaitsForTheConf_AndRetriesAfterAFailure()
    {
        // "NN:" is no single letter, so the mount is expected at N:.
        var fallback = Installed("NN:", Remote());
        var present = Installed("P:", Remote());
        // An existing "P:\" entry counts as a present drive. It must stay empty, as the check
        // further down asserts.
        Directory.CreateDirectory(Path.Combine(present.Folder, "P:\\"));
        // With no conf nothing may be mounted, so no entry with a colon may appear in its folder.
        var waiting = Installed("P:", null);
        // No letter means N:. The unknown type makes the mount fail, and the failure must reach
        // drive.log.
        var failing = Installed(null, "[fentanor]\ntype = nosuch\n");
        var log = Path.Combine(failing.Data, "drive.log");
        var all = new[] { fallback, present, waiting, failing };
        var supervisors = all.Select(Supervise).ToList();
        try
        {
            // The good conf is written only after the failure is logged, so the mount that follows
            // proves a retry rather than a first try.
            await Ui.Until(() => File.Exists(Path.Combine(fallback.Folder, "N:\\", "hello.txt")) && File.Exists(log) && File.ReadAllText(log).Contains("nosuch"));
            File.WriteAllText(Path.Combine(failing.Data, "fentanor.conf"), Remote());
            // Thirty seconds rather than the default twenty leaves room for the retry to come
            // round.
            await Ui.Until(() => File.Exists(Path.Combine(failing.Folder, "N:\\", "hello.txt")), 30);
            Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(present.Folder, "P:\\")));
            Assert.DoesNotContain(Directory.GetFileSystemEntries(waiting.Folder), entry => entry.Contains(':'));
        }
        finally { foreach (var drive in all) Stop(drive.Folder); }
    }

    [Fact]
    public async Task NoArgument_RegistersAndStartsTheSupervisor_AndOpensTheDialog()
    {
        var drive = Installed(null, null);
        try
        {
            // The helper must exit before the Run key is read, since it writes the key.
            using (var helper = Programs.Start("FentaNor-Drive.exe", "", drive.Folder)) helper.WaitForExit();
            using var run = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
            Assert.Equal($"\"{drive.Folder}/FentaNor-Drive.exe\" --background", run?.GetValue("FentaNorDrive"));
            // xdotool prints one window name per line. The dialog's title must match one line
            // exactly.
            await Ui.Until(() => Programs.Sh("xdotool search --name FentaNor getwindowname %@").Split('\n').Contains("FentaNor 파일 탐색기 연결"));
            Assert.Contains($"{drive.Folder}/FentaNor-Drive.exe --background", Programs.Sh("ps -eo args"));
        }
        finally { Stop(drive.Folder); }
    }

    [Fact]
    public void MountDialog_NeedsBothFields_ReportsAFailedMount_EndsATimedOutOne_AndMountsTheFirstFreeLetter() => Ui.Run(async ui =>
    {
        // The user and password match what the fields are filled with below. The base URL and port
        // are what the dialog must reach.
        using var webdav = Process.Start("rclone", $"serve webdav {Files()} --addr 127.0.0.1:443 --baseurl /dav --user nas --pass secret --cert {Programs.Home}/cert.pem --key {Programs.Home}/key.pem");
        // Child processes inherit this, so the rclone the dialog starts accepts the test
        // certificate.
        Environment.SetEnvironmentVariable("SSL_CERT_FILE", Programs.Home + "/cert.pem");
        // Drive names are made relative to the current folder. An existing "N:\" takes N:, so the
        // first free letter is O:.
        Environment.CurrentDirectory = Programs.Temp();
        Directory.CreateDirectory("N:\\");
        using var window = new DriveMountWindow();
        window.Show();
        var fields = window.Controls.OfType<TextBox>().ToList();
        var connect = window.Controls.OfType<Button>().Single();
        try
        {
            // Only one field is filled, so the click must give a message and leave the button
            // enabled.
            fields[0].Text = "nas";
            connect.PerformClick();
            Assert.Equal("FentaNor: 아이디와 비밀번호를 입력하세요.", ui.Messages.Single());
            Assert.True(connect.Enabled);
            fields[1].Text = "secret";
            // With /dev/fuse covered by /dev/null the mount fails. The cover is removed before the
            // later steps need it.
            Programs.Sh("mount --bind /dev/null /dev/fuse");
            connect.PerformClick();
            await Ui.Until(() => connect.Enabled && ui.Messages.Count == 2);
            Programs.Sh("umount /dev/fuse");
            Assert.Equal("FentaNor 드라이브: 로그인 정보 또는 드라이버 설치 상태를 확인하세요.", ui.Messages[1]);
            // A name that is no drive keeps the stand-in from making O:, so the wait runs out.
            Programs.Sh("ln -s /nonexistent 'O:\\'");
            connect.PerformClick();
            await Ui.Until(() => connect.Enabled && ui.Messages.Count == 3);
            Assert.Equal("FentaNor 드라이브: 드라이브 연결 시간이 초과되었습니다.", ui.Messages[2]);
            // The timed-out mount's rclone must be gone within 2 seconds.
            await Ui.Until(() => !Programs.Sh("ps -eo args").Contains("rclone.exe mount :webdav:"), 2);
            // With the link removed O: is free, so the next click mounts there.
            File.Delete("O:\\");
            connect.PerformClick();
            await Ui.Until(() => File.Exists("O:\\/hello.txt"));
        }
        finally
        {
            // This repeats the umount for runs that stop before it was undone above.
            Programs.Sh("umount /dev/fuse; pkill -f 'rclone.exe mount :webdav:'");
            webdav.Kill();
        }
    });
}
