using System;
using System.Windows.Forms;
using System.Diagnostics;

static class SetupProgram {
    [STAThread]
    static void Main(string[] args) {
        // Must run before any window is created.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        // '/silent' 옵션으로 실행 시 자동 업데이트 모드로 동작
        if (Array.Exists(args, a => string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase))) {
            try {
                // 업데이트 러너 래퍼가 넘겨준 부모 PID가 있으면, 그 프로세스(FentaNor 본체)가 종료될 때까지
                // 최대 20초 기다리고, 그래도 종료되지 않으면 강제 종료한 뒤 덮어쓰기로 들어간다.
                // PID 없이 실행되던 구버전 러너는 1.5초 대기로 대체한다.
                string waitArg = Array.Find(args, a => a.StartsWith("/waitpid=", StringComparison.OrdinalIgnoreCase));
                int waitPid;
                // A missing or non-numeric /waitpid value falls back to the fixed 1.5 s sleep.
                if (waitArg != null && int.TryParse(waitArg.Substring("/waitpid=".Length), out waitPid)) {
                    try {
                        Process target = Process.GetProcessById(waitPid);
                        // Waits up to 20 s (20000 ms) for the app to exit on its own; if it is
                        // still running, it is killed and given up to 5 more seconds before files
                        // are overwritten.
                        if (!target.WaitForExit(20000)) {
                            target.Kill();
                            target.WaitForExit(5000);
                        }
                    } catch (ArgumentException) {
                        // 이미 종료됨 — 바로 진행
                    }
                } else {
                    System.Threading.Thread.Sleep(1500);
                }
                // The driver check and restart run only after the install returns a path; any
                // failure skips them and shows the message box.
                string mainExePath = SetupWindow.InstallPayloadAndShortcuts();
                SetupWindow.EnsureFileSystemDriver();
                Process.Start(mainExePath);
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "FentaNor 자동 업데이트", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        } else {
            Application.Run(new SetupWindow());
        }
    }
}
