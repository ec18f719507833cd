/*
 * Runs the desktop app. With a --mount argument it shows a small sign-in dialog that mounts a
 * WebDAV share as a Windows drive through a bundled rclone.exe; otherwise it opens the main
 * window. The dialog's click handler asks rclone to obscure the password, picks a free drive
 * letter and starts rclone mount on it. It then polls until the drive appears and opens Explorer
 * there before closing.
 */
using System.Diagnostics;

namespace FentaNor.Desktop;

static class Program
{
    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        // The flag is matched case-insensitively at any position; without it, the first argument
        // (or null when there are none) goes to NasWindow.
        if (args.Any(a => a.Equals("--mount", StringComparison.OrdinalIgnoreCase))) { Application.Run(new DriveMountWindow()); return; }
        Application.Run(new NasWindow(args.FirstOrDefault()));
    }
}

internal sealed class DriveMountWindow : Form
{
    private readonly TextBox user = new() { Width = 300 };
    private readonly TextBox password = new() { Width = 300, UseSystemPasswordChar = true };
    private readonly Button connect = new() { Text = "FentaNor 연결", Width = 120, Height = 36 };
    private readonly Label status = new() { AutoSize = true, ForeColor = Color.FromArgb(151, 164, 180) };
    internal DriveMountWindow()
    {
        Text = "FentaNor 파일 탐색기 연결"; ClientSize = new Size(390, 245); StartPosition = FormStartPosition.CenterScreen; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; BackColor = Color.FromArgb(20, 24, 29); ForeColor = Color.White; Font = new Font("Segoe UI", 10);
        var heading = new Label { Text = "FentaNor 드라이브 연결", Font = new Font("Segoe UI Semibold", 16), AutoSize = true, Location = new Point(28, 22) };
        var userLabel = new Label { Text = "아이디", AutoSize = true, Location = new Point(28, 68) }; user.Location = new Point(28, 90);
        var passwordLabel = new Label { Text = "비밀번호", AutoSize = true, Location = new Point(28, 124) }; password.Location = new Point(28, 146);
        connect.Location = new Point(238, 190); status.Location = new Point(28, 200); Controls.AddRange([heading, userLabel, user, passwordLabel, password, status, connect]); AcceptButton = connect;
        connect.Click += async (_, _) => await MountAsync();
    }
    private async Task MountAsync()
    {
        // A user name of only whitespace is rejected, but a password of spaces passes because only
        // its length is checked.
        if (string.IsNullOrWhiteSpace(user.Text) || password.Text.Length == 0) { MessageBox.Show(this, "아이디와 비밀번호를 입력하세요.", "FentaNor"); return; }
        // The button stays disabled while the mount runs, so repeated clicks cannot start a second
        // mount; it is re-enabled only in the failure path, since success closes the form.
        connect.Enabled = false; status.Text = "보안 드라이브를 연결하는 중…";
        try
        {
            var rclone = Path.Combine(AppContext.BaseDirectory, "rclone.exe");
            if (!File.Exists(rclone)) throw new FileNotFoundException("FentaNor 드라이브 연결 프로그램이 없습니다.");
            var obscureInfo = new ProcessStartInfo(rclone) { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            obscureInfo.ArgumentList.Add("obscure"); obscureInfo.ArgumentList.Add(password.Text);
            using var obscure = Process.Start(obscureInfo) ?? throw new InvalidOperationException("암호 보호를 시작할 수 없습니다.");
            // rclone's --webdav-pass takes an obscured value, so the trimmed output of this run is
            // what gets passed to mount; the output is read fully before waiting for exit.
            var protectedPassword = (await obscure.StandardOutput.ReadToEndAsync()).Trim(); await obscure.WaitForExitAsync();
            if (obscure.ExitCode != 0) throw new InvalidOperationException("암호를 보호하지 못했습니다.");
            // x runs 13 to 25, so 'A'+13 gives N: and 'A'+25 gives Z:; the first letter whose root
            // does not exist is used.
            var letter = Enumerable.Range(13, 13).Select(x => $"{(char)('A' + x)}:").FirstOrDefault(x => !Directory.Exists(x + "\\")) ?? throw new InvalidOperationException("사용 가능한 드라이브 문자가 없습니다.");
            var mountInfo = new ProcessStartInfo(rclone) { UseShellExecute = false, CreateNoWindow = true };
            foreach (var a in new[] { "mount", ":webdav:", letter, "--webdav-url", "https://files.example/dav/", "--webdav-vendor", "other", "--webdav-user", user.Text.Trim(), "--webdav-pass", protectedPassword, "--network-mode", "--vfs-cache-mode", "writes", "--dir-cache-time", "10s", "--poll-interval", "0" }) mountInfo.ArgumentList.Add(a);
            // This process is neither disposed nor awaited, because it must keep running for the
            // drive to stay mounted.
            var mount = Process.Start(mountInfo) ?? throw new InvalidOperationException("드라이브 연결을 시작할 수 없습니다.");
            // Polls at most 40 times at 250 ms, about 10 seconds, and stops early once the root
            // appears.
            for (var i = 0; i < 40 && !Directory.Exists(letter + "\\"); i++) await Task.Delay(250);
            // An exited mount process means rclone gave up itself, so the message points at login
            // or driver; a still-running one means only the wait ran out, and it is ended.
            if (!Directory.Exists(letter + "\\")) { var exited = mount.HasExited; if (!exited) mount.Kill(); throw new InvalidOperationException(exited ? "로그인 정보 또는 드라이버 설치 상태를 확인하세요." : "드라이브 연결 시간이 초과되었습니다."); }
            // Closing the dialog leaves the rclone process running, so the drive stays mounted.
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{letter}\\\"") { UseShellExecute = true }); Close();
        }
        catch (Exception ex) { status.Text = "연결 실패"; MessageBox.Show(this, ex.Message, "FentaNor 드라이브", MessageBoxButtons.OK, MessageBoxIcon.Error); connect.Enabled = true; }
    }
}
