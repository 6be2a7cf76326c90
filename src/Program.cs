using System;
using System.Windows.Forms;

namespace BuckshotAccessPatcher
{
    /// <summary>
    /// Entry point. With a mode flag and a folder it runs headless and exits; otherwise it shows
    /// the window.
    /// </summary>
    static class Program
    {
        [System.Runtime.InteropServices.DllImport("kernel32.dll")]
        static extern bool AttachConsole(int dwProcessId);
        const int ATTACH_PARENT_PROCESS = -1;

        /// <summary>Write a crash report so we can see any error (the patcher has no console window).</summary>
        static void LogCrash(Exception ex)
        {
            string report = "Buckshot Accessibility Patcher crash\r\n"
                          + DateTime.Now.ToString() + "\r\n\r\n" + ex + "\r\n";
            // Locations are tried in order, and the first one that accepts the file wins, so the
            // report is written only once.
            string[] dirs = { AppDomain.CurrentDomain.BaseDirectory,
                              Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                              System.IO.Path.GetTempPath() };
            foreach (string dir in dirs)
            {
                try { System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "BuckshotPatcher_crash.txt"), report); break; }
                catch { /* try the next location */ }
            }
            // Wrapped because showing a dialog can itself fail while the process is going down.
            try
            {
                MessageBox.Show("The patcher hit an error and has to close. A file named "
                    + "'BuckshotPatcher_crash.txt' was saved next to the patcher (and on your Desktop) — please "
                    + "send it to the developer.\r\n\r\nError: " + ex.Message,
                    "Patcher error", MessageBoxButtons.OK, MessageBoxIcon.None);
            }
            catch {}
        }

        [STAThread]
        static void Main(string[] args)
        {
            // Headless modes for power users / scripting:
            //   --patch <folder>     patch this game folder
            //   --unmodify <folder>  restore the original from its backup
            // Prints the result and exits with code 0 (success) or 1 (failure).
            if (args.Length >= 2 && (args[0] == "--patch" || args[0] == "--unmodify"))
            {
                // The return value is ignored. With no parent console the output is lost, but the
                // exit code still reports the result.
                AttachConsole(ATTACH_PARENT_PROCESS);   // let us print to the terminal we were launched from
                try
                {
                    if (args[0] == "--patch") MainForm.PatchCore(args[1], s => Console.WriteLine("[status] " + s));
                    else MainForm.UnmodCore(args[1]);
                    Console.WriteLine(args[0] == "--patch" ? "PATCH OK" : "UNMOD OK");
                    // The process exits here with its code, so the window is never created in
                    // headless mode.
                    Environment.Exit(0);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("FAILED: " + ex);
                    Environment.Exit(1);
                }
            }

            // ThreadException covers the UI thread. UnhandledException covers other threads, such
            // as the patch and restore workers.
            AppDomain.CurrentDomain.UnhandledException += (_, e) => { if (e.ExceptionObject is Exception ex) LogCrash(ex); };
            Application.ThreadException += (_, e) => LogCrash(e.Exception);
            // This has to run before any control is created, or Windows Forms throws.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            try
            {
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                Application.Run(new MainForm());
            }
            catch (Exception ex) { LogCrash(ex); }
        }
    }
}
