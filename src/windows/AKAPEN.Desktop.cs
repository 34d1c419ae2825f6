/*
 * Runs the launcher window as one instance per session using a named mutex, and reports failures
 * through the exit code plus either a dialog or, for smoke tests, an error file.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

internal static class Program {
    internal static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
    internal static bool SmokeTest;
    internal static bool HoldTest;
    [STAThread]
    private static void Main(string[] args) {
        SmokeTest = Array.IndexOf(args, "--smoke-test") >= 0;
        // The hold flag counts only alongside the smoke-test flag.
        HoldTest = SmokeTest && Array.IndexOf(args, "--hold-for-test") >= 0;
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool created;
        // A second copy in the same session finds the mutex already owned and exits with code 2.
        using (var mutex = new Mutex(true, @"Local\AKAPEN.Desktop.8768", out created)) {
            if (!created) {
                Environment.ExitCode = 2;
                if (!SmokeTest) MessageBox.Show("AKAPENは既に起動しています。開いているウィンドウを確認してください。", "AKAPEN");
                return;
            }
            try {
                Application.Run(new Launcher());
            } catch (Exception error) {
                Environment.ExitCode = 1;
                // Smoke tests get the full exception text in a file, so no dialog blocks the run.
                if (SmokeTest) File.WriteAllText(Path.Combine(Bin, ".smoke-error.txt"), error.ToString());
                else MessageBox.Show(error.Message, "AKAPENを起動できませんでした", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                mutex.ReleaseMutex();
            }
        }
    }
}
