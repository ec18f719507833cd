using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

class SetupWindow : Form {
    private readonly Label status = new Label { AutoSize = true, Location = new Point(28, 140), ForeColor = Color.FromArgb(151, 164, 180) };

    public SetupWindow() {
        Text = "FentaNor 설치";
        ClientSize = new Size(420, 190);
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        BackColor = Color.FromArgb(20, 24, 29);
        ForeColor = Color.White;
        Font = new Font("Segoe UI", 10);
        Label message = new Label { Text = "FentaNor 앱과 파일 탐색기 연결 프로그램을 설치합니다.", AutoSize = true, Location = new Point(28, 28) };
        Button install = new Button { Text = "설치", Width = 120, Height = 36, Location = new Point(272, 130) };
        install.Click += (sender, e) => Install(install);
        Controls.AddRange(new Control[] { message, status, install });
        AcceptButton = install;
    }

    private void Install(Button install) {
        install.Enabled = false;
        status.Text = "설치하는 중…";
        status.Update();
        try {
            string mainExePath = InstallPayloadAndShortcuts();
            EnsureFileSystemDriver();
            Process.Start(mainExePath);
            Close();
        } catch (Exception ex) {
            status.Text = "설치 실패";
            MessageBox.Show(this, ex.Message, "FentaNor 설치", MessageBoxButtons.OK, MessageBoxIcon.Error);
            install.Enabled = true;
        }
    }

    private static string InstallFolder() {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "FentaNor");
    }

    // Writes the embedded programs over the installed ones, adds the shortcuts and the fentanor:
    // link protocol, and returns the path of the installed FentaNor.exe.
    internal static string InstallPayloadAndShortcuts() {
        string folder = InstallFolder();
        Directory.CreateDirectory(folder);
        Assembly setup = Assembly.GetExecutingAssembly();
        foreach (string name in setup.GetManifestResourceNames()) {
            using (Stream payload = setup.GetManifestResourceStream(name))
            using (FileStream file = File.Create(Path.Combine(folder, name)))
                payload.CopyTo(file);
        }
        string mainExePath = Path.Combine(folder, "FentaNor.exe");
        // Internet shortcuts (.url) are plain text, so no COM is needed to write them.
        string shortcut = "[InternetShortcut]\r\nURL=" + new Uri(mainExePath).AbsoluteUri + "\r\n";
        foreach (Environment.SpecialFolder place in new[] { Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.Programs }) {
            string placeFolder = Environment.GetFolderPath(place);
            if (placeFolder.Length == 0)
                continue;
            Directory.CreateDirectory(placeFolder);
            File.WriteAllText(Path.Combine(placeFolder, "FentaNor.url"), shortcut);
        }
        using (RegistryKey protocol = Registry.CurrentUser.CreateSubKey(@"Software\Classes\fentanor")) {
            protocol.SetValue("", "URL:FentaNor Protocol");
            protocol.SetValue("URL Protocol", "");
            using (RegistryKey command = protocol.CreateSubKey(@"shell\open\command"))
                command.SetValue("", "\"" + mainExePath + "\" \"%1\"");
        }
        return mainExePath;
    }

    // rclone mounts drive letters through the WinFsp driver; its package is installed when missing.
    internal static void EnsureFileSystemDriver() {
        using (RegistryKey winFsp = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WinFsp")) {
            if (winFsp != null)
                return;
        }
        string package = Path.Combine(InstallFolder(), "winfsp.msi");
        using (Process msiexec = Process.Start(new ProcessStartInfo("msiexec.exe", "/i \"" + package + "\" /qn /norestart") { UseShellExecute = false })) {
            msiexec.WaitForExit();
            // 3010: installed, and Windows asks for a restart.
            if (msiexec.ExitCode != 0 && msiexec.ExitCode != 3010)
                throw new InvalidOperationException("파일 탐색기 연결 드라이버(WinFsp)를 설치하지 못했습니다. (" + msiexec.ExitCode + ")");
        }
    }
}
