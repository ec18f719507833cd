using System;
using System.Diagnostics;
using System.IO;

static class DriveProgram
{
    [STAThread]
    static void Main(string[] args)
    {
        // '--background' matches regardless of case and may appear anywhere in the arguments.
        if (Array.Exists(args, a => string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase)))
        {
            DriveSupervisor.Run();
            return;
        }
        string baseDir = AppDomain.CurrentDomain.BaseDirectory;
        DriveSupervisor.RegisterAutoStart(baseDir);
        DriveSupervisor.StartBackground(baseDir);
        Process.Start(new ProcessStartInfo(Path.Combine(baseDir, "FentaNor.exe"), "--mount") { WorkingDirectory = baseDir });
    }
}
