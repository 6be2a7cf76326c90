/*
 * Finds the game folder, either by probing fixed Steam paths and the main Steam library list or
 * through a folder dialog, then patches or restores the game there. Patching runs on a background
 * thread. PatchCore unpacks an embedded zip into a temporary folder and runs the bundled pck
 * explorer tool twice to build a new exe. It then swaps that exe in, keeping the first original as
 * a .bak, and copies helper files beside the game. Unmodify copies the backup back over the exe,
 * then deletes the mod files and the backup. Worker threads report through Status and UiInvoke,
 * which hand the work to the UI thread, while Busy disables both action buttons during a job.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace BuckshotAccessPatcher
{
    public partial class MainForm : Form
    {
        // Mod files dropped next to the game.
        static readonly string[] ModFiles = { "Tolk.dll", "nvdaControllerClient64.dll", "SAAPI64.dll",
                                              "prism_gdextension.dll", "prism.gdextension", "override.cfg" };
        // Files to remove when restoring.
        static readonly string[] RemoveOnUnmod = { "Tolk.dll", "nvdaControllerClient64.dll", "SAAPI64.dll",
                                                   "prism_gdextension.dll", "prism.gdextension", "override.cfg", "prism.dll" };
        const string GameExe = "Buckshot Roulette.exe";
        // The clean original exe, kept beside the patched one.
        const string BackupName = "Buckshot Roulette.exe.bak";

        /// <summary>
        /// Win32 event id sent through NotifyWinEvent so screen readers re-read the status label
        /// after its text changes.
        /// </summary>
        const uint EVENT_OBJECT_NAMECHANGE = 0x800C;
        [DllImport("user32.dll")]
        static extern void NotifyWinEvent(uint eventId, IntPtr hwnd, int idObject, int idChild);

        /// <summary>
        /// These four controls are assigned in BuildUi; the null! only silences nullable warnings,
        /// so BuildUi must run before anything reads them.
        /// </summary>
        TextBox folderBox = null!;
        Label status = null!;
        Button patchBtn = null!;
        Button unmodBtn = null!;

        public MainForm()
        {
            Text = "Buckshot Roulette Accessibility Patcher";
            Size = new Size(660, 460);
            StartPosition = FormStartPosition.CenterScreen;
            // BuildUi has to come first because the detected path and the status text are written
            // into controls it creates.
            BuildUi();
            string auto = AutoDetect();
            if (auto != null)
            {
                folderBox.Text = auto;
                SetStatus("Found Buckshot Roulette. Press Patch to install accessibility, "
                        + "or Unmodify to restore the original.");
            }
            else
            {
                SetStatus("Could not find Buckshot Roulette automatically. Press Browse and choose "
                        + "the folder that contains 'Buckshot Roulette.exe'.");
            }
        }

        void BuildUi()
        {
            var label = new Label { Text = "Buckshot Roulette folder:", AutoSize = true, Left = 12, Top = 15 };
            // Read-only, so the path only changes through AutoDetect or Browse, which both check
            // for the exe; DoPatch and DoUnmodify still re-check because files can change in
            // between.
            folderBox = new TextBox { Left = 12, Top = 38, Width = 500, ReadOnly = true, TabStop = false,
                                      AccessibleName = "Buckshot Roulette folder" };
            var browse = new Button { Text = "&Browse...", Left = 520, Top = 36, Width = 112, Height = 26,
                                      AccessibleName = "Browse for the Buckshot Roulette folder" };
            browse.Click += (_, _) => Browse();

            patchBtn = new Button { Text = "&Patch (install accessibility)", Left = 12, Top = 78,
                                    Width = 300, Height = 38, AccessibleName = "Patch, install accessibility" };
            patchBtn.Click += (_, _) => DoPatch();

            unmodBtn = new Button { Text = "&Unmodify (restore original)", Left = 320, Top = 78,
                                    Width = 300, Height = 38, AccessibleName = "Unmodify, restore the original game" };
            unmodBtn.Click += (_, _) => DoUnmodify();

            var exit = new Button { Text = "E&xit", Left = 12, Top = 122, Width = 100, Height = 30 };
            exit.Click += (_, _) => Close();

            status = new Label { Left = 12, Top = 162, Width = 632, Height = 250,
                                 AccessibleName = "Status", AccessibleRole = AccessibleRole.StaticText };

            Controls.AddRange(new Control[] { label, folderBox, browse, patchBtn, unmodBtn, exit, status });
            // Pressing Enter anywhere on the form starts a patch.
            AcceptButton = patchBtn;
        }

        // ---------------------------------------------------------------- UI helpers
        void SetStatus(string msg)
        {
            // Touches controls directly, so it must run on the UI thread; worker threads go
            // through Status instead.
            status.Text = msg;
            // tell screen readers the status text changed
            if (IsHandleCreated) NotifyWinEvent(EVENT_OBJECT_NAMECHANGE, status.Handle, -4 /*OBJID_CLIENT*/, 0);
        }

        void Status(string msg)
        {
            // BeginInvoke queues the update and returns at once; if posting throws, for example
            // once the window is gone, the message is dropped rather than crashing the worker.
            if (InvokeRequired) { try { BeginInvoke(new Action(() => SetStatus(msg))); } catch {} }
            else SetStatus(msg);
        }

        void UiInvoke(Action a)
        {
            // Same marshalling as Status but for any action, so a worker can run several UI steps
            // together in order.
            if (InvokeRequired) { try { BeginInvoke(a); } catch {} }
            else a();
        }

        // ---------------------------------------------------------------- folder / Steam detection
        static bool IsGameFolder(string dir)
        {
            // Null or empty input returns false without touching the disk.
            return !string.IsNullOrEmpty(dir) && File.Exists(Path.Combine(dir, GameExe));
        }

        static string AutoDetect()
        {
            // 1) Ask registry-free guesses: common Steam library locations.
            string[] steamRoots = {
                @"C:\Program Files (x86)\Steam",
                @"C:\Program Files\Steam",
                @"D:\Steam", @"D:\SteamLibrary", @"E:\Steam", @"E:\SteamLibrary", @"C:\SteamLibrary"
            };
            // The first fixed root whose game subfolder holds the exe wins, before the library
            // file is read.
            foreach (var root in steamRoots)
            {
                string cand = Path.Combine(root, @"steamapps\common\Buckshot Roulette\Buckshot Roulette_windows");
                if (IsGameFolder(cand)) return cand;
            }
            // 2) Parse libraryfolders.vdf from the main Steam install.
            try
            {
                string vdf = @"C:\Program Files (x86)\Steam\steamapps\libraryfolders.vdf";
                if (File.Exists(vdf))
                {
                    foreach (var line in File.ReadAllLines(vdf))
                    {
                        // The lazy group takes the quoted value after the "path" key, e.g. "path"
                        // "D:\\Games\\Steam" yields D:\\Games\\Steam, and the Replace below turns
                        // the doubled backslashes into D:\Games\Steam.
                        var m = Regex.Match(line, @"""path""\s*""(.+?)""");
                        if (m.Success)
                        {
                            string path = m.Groups[1].Value.Replace(@"\\", @"\");
                            string cand = Path.Combine(path, @"steamapps\common\Buckshot Roulette\Buckshot Roulette_windows");
                            if (IsGameFolder(cand)) return cand;
                        }
                    }
                }
            }
            catch {}
            // Reached when no candidate matched or reading the library file failed; the
            // constructor then asks the user to browse.
            return null;
        }

        void Browse()
        {
            using (var dlg = new FolderBrowserDialog())
            {
                dlg.Description = "Select the folder that contains 'Buckshot Roulette.exe' (usually 'Buckshot Roulette_windows').";
                dlg.ShowNewFolderButton = false;
                // Cancelling leaves the current folder and status untouched.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                {
                    if (IsGameFolder(dlg.SelectedPath))
                    {
                        folderBox.Text = dlg.SelectedPath;
                        SetStatus("Folder set. Press Patch to install accessibility, or Unmodify to restore the original.");
                    }
                    else
                    {
                        MessageBox.Show(this, "That folder does not contain 'Buckshot Roulette.exe'. Pick the folder named "
                            + "'Buckshot Roulette_windows'.", "Invalid folder", MessageBoxButtons.OK, MessageBoxIcon.None);
                    }
                }
            }
        }

        // ---------------------------------------------------------------- payload extraction / pck explorer
        /// <summary>Copy an embedded resource file to disk.</summary>
        static void WriteResource(string resName, string destPath)
        {
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resName))
            {
                // The resource name must match the manifest name exactly; the resulting exception
                // reaches the user through PatchCore's failure message.
                if (s == null) throw new FileNotFoundException("Embedded file missing: " + resName);
                using (var f = File.Create(destPath)) s.CopyTo(f);
            }
        }

        /// <summary>Run the PCK explorer helper, returns exit code, captures output to a log string.</summary>
        static int RunPck(string pckExe, string args, string workDir, out string log)
        {
            // Both streams are redirected and read asynchronously, so the tool cannot stall on a
            // full pipe while this method waits for it to exit.
            var psi = new ProcessStartInfo
            {
                FileName = pckExe,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = workDir,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
            };
            var buf = new StringBuilder();
            using (var p = Process.Start(psi))
            {
                // The handlers run on thread-pool threads, possibly both at once, so every access
                // to buf is locked.
                p.OutputDataReceived += (_, e) => { if (e.Data != null) { lock (buf) buf.AppendLine(e.Data); } };
                p.ErrorDataReceived += (_, e) => { if (e.Data != null) { lock (buf) buf.AppendLine(e.Data); } };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // The parameterless overload also waits for the asynchronous readers to reach end
                // of stream, so the log is complete when it is read below.
                p.WaitForExit();
                lock (buf) log = buf.ToString();
                return p.ExitCode;
            }
        }

        /// <summary>Last lines of a log so the failure message is informative.</summary>
        static string Tail(string log)
        {
            // A blank log adds nothing, so the error message ends after its own text.
            if (string.IsNullOrWhiteSpace(log)) return "";
            string t = log.Trim();
            // Keeps only the last 800 characters; a 2000-character log keeps characters 1200 to
            // 1999, where the tool's final error lines are.
            if (t.Length > 800) t = t.Substring(t.Length - 800);
            return "\r\n\r\n" + t;
        }

        void Busy(bool busy)
        {
            // Routed through UiInvoke so workers and the UI thread can both call it.
            UiInvoke(() => { patchBtn.Enabled = !busy; unmodBtn.Enabled = !busy; });
        }

        // ---------------------------------------------------------------- PATCH
        void DoPatch()
        {
            // The path is read here on the UI thread and passed as a string, so the worker never
            // touches controls.
            string dir = folderBox.Text;
            if (!IsGameFolder(dir)) { MessageBox.Show(this, "Set the Buckshot Roulette folder first (Browse).", "Error", MessageBoxButtons.OK, MessageBoxIcon.None); return; }
            Busy(true);
            SetStatus("Starting. Please wait — do not close this window.");
            // A background thread does not keep the process alive, so closing the window stops a
            // patch mid-way; the status text asks the user not to do that.
            new Thread(() => PatchWorker(dir)) { IsBackground = true }.Start();
        }

        void PatchWorker(string dir)
        {
            try
            {
                // Status is passed as the callback because PatchCore calls it from this worker
                // thread.
                PatchCore(dir, Status);
                UiInvoke(() =>
                {
                    SetStatus("Done. Buckshot Roulette is now accessible. Make sure your screen reader is running, then launch the game from Steam. To undo, run this patcher again and press Unmodify.");
                    MessageBox.Show(this, "Buckshot Roulette is now accessible!" + "\r\n\r\n"
                        + "Make sure NVDA (or your screen reader) is running, then launch from Steam." + "\r\n\r\n"
                        + "To undo later, run this patcher and press Unmodify.",
                        "Success", MessageBoxButtons.OK, MessageBoxIcon.None);
                    // Runs inside the UiInvoke action, so the buttons are re-enabled only after
                    // the user dismisses the success box.
                    Busy(false);
                });
            }
            catch (Exception ex)
            {
                UiInvoke(() =>
                {
                    SetStatus("Patch failed. " + ex.Message);
                    MessageBox.Show(this, "Couldn't finish patching:\r\n\r\n" + ex.Message + "\r\n\r\nMake sure the game is closed and is the normal Steam version, then try again.",
                        "Patch failed", MessageBoxButtons.OK, MessageBoxIcon.None);
                    Busy(false);
                });
            }
        }

        /// <summary>Do the whole patch. Throws an Exception with a user-readable message on failure.</summary>
        public static void PatchCore(string dir, Action<string> status)
        {
            // The temporary folder sits inside the game folder, so the final File.Move of the
            // rebuilt exe stays on one drive.
            string gameExePath = Path.Combine(dir, GameExe);
            string backup = Path.Combine(dir, BackupName);
            string work = Path.Combine(dir, ".bsr_patch_tmp");
            try
            {
                // Check there is enough disk space for the temporary game files we rebuild.
                try
                {
                    string root = Path.GetPathRoot(Path.GetFullPath(gameExePath));
                    var di = new DriveInfo(root);
                    // The filter below lets only this message escape; any other failure of the
                    // check, such as an unreadable drive root, is ignored and patching goes on.
                    if (di.AvailableFreeSpace < 1200000000L)
                        throw new Exception("Not enough free space on the game's drive. About 1.2 gigabytes are needed to rebuild the game. Free up some space and try again.");
                }
                catch (Exception ex) when (ex.Message.StartsWith("Not enough")) { throw; }
                catch {} // if we can't check, carry on

                status("Preparing the patch files...");
                // Clears leftovers from an interrupted run, since extracting the zip fails when a
                // target file already exists.
                if (Directory.Exists(work)) Directory.Delete(work, true);
                Directory.CreateDirectory(work);

                // Extract the bundled rebuild tool + mod scripts.
                string zip = Path.Combine(work, "payload.zip");
                WriteResource("payload.zip", zip);
                // The zip must hold pckexplorer.exe, the m folder and any of the ModFiles at its
                // top level; the checks below cover the first two.
                ZipFile.ExtractToDirectory(zip, work);

                string pckExe = Path.Combine(work, "pckexplorer.exe");
                string modRoot = Path.Combine(work, "m");
                string stub = Path.Combine(work, "stub.exe");
                if (!File.Exists(pckExe)) throw new Exception("The patcher download is incomplete (rebuild tool missing). Please re-download it.");
                if (!Directory.Exists(modRoot)) throw new Exception("The patcher download is incomplete (mod scripts missing). Please re-download it.");

                // Source game: the clean backup if present (so re-running on an already-patched
                // install starts from the original), otherwise the live exe.
                string source = File.Exists(backup) ? backup : gameExePath;

                // ---- Step 1: extract the stub (game minus the embedded data) ----
                status("Reading your game files (step 1 of 2)...");
                // Paths are quoted because the game folder and exe names contain spaces; a stub
                // under 10,000,000 bytes counts as a failed read.
                int c1 = RunPck(pckExe, "-s \"" + source + "\" \"" + stub + "\"", work, out string log1);
                if (c1 != 0 || !File.Exists(stub) || new FileInfo(stub).Length < 10000000L)
                    throw new Exception("Could not read the game files (code " + c1 + "). Make sure the game is fully closed and is the normal Steam version." + Tail(log1));
                // The first run may leave a stub.pck beside the stub; it is not needed, and a
                // failed delete is left for the final cleanup.
                try { File.Delete(Path.Combine(work, "stub.pck")); } catch {}

                // ---- Step 2: rebuild with our scripts + accessibility data ----
                status("Rebuilding the game with accessibility (step 2 of 2). This is the slow part — please keep waiting.");
                // Writes to the same stub path, replacing the first result; the rebuilt file must
                // reach 100,000,000 bytes to count as valid.
                int c2 = RunPck(pckExe, "-pce \"" + source + "\" \"" + modRoot + "\" \"" + stub + "\" 2.4.1.1", work, out string log2);
                if (c2 != 0 || !File.Exists(stub) || new FileInfo(stub).Length < 100000000L)
                    throw new Exception("The game rebuild step failed (code " + c2 + "). Make sure the game is fully closed and there is enough free disk space." + Tail(log2));

                // ---- Step 3: install ----
                status("Installing the accessibility files...");
                // Only the first patch moves the live exe aside; later runs delete it, so the .bak
                // always holds the exe found before any patch.
                if (!File.Exists(backup))
                {
                    File.Move(gameExePath, backup);          // first patch: keep the clean original
                }
                else
                {
                    File.Delete(gameExePath);                // already patched before: just re-apply
                }
                // Done after the old exe is out of the way, because File.Move fails when the
                // target already exists.
                File.Move(stub, gameExePath);                // the rebuilt game takes its place

                // Drop the small helper DLLs next to the game for the Godot-side features.
                foreach (var f in ModFiles)
                {
                    string s = Path.Combine(work, f);
                    // Missing files are skipped quietly; overwrite is on so a re-patch replaces
                    // older copies.
                    if (File.Exists(s)) File.Copy(s, Path.Combine(dir, f), true);
                }
                status("Done.");
            }
            finally
            {
                // Runs after success and failure alike; if deletion fails, the next run's cleanup
                // at the start removes the folder.
                try { if (Directory.Exists(work)) Directory.Delete(work, true); } catch {}
            }
        }

        // ---------------------------------------------------------------- UNMODIFY
        void DoUnmodify()
        {
            string dir = folderBox.Text;
            string backup = Path.Combine(dir, BackupName);
            if (!IsGameFolder(dir)) { MessageBox.Show(this, "Set the Buckshot Roulette folder first (Browse).", "Error", MessageBoxButtons.OK, MessageBoxIcon.None); return; }
            // Both checks happen on the UI thread before any worker starts, so a missing backup
            // only shows a message.
            if (!File.Exists(backup)) { MessageBox.Show(this, "No backup of the original game was found, so there is nothing to restore here." + "\r\n\r\n" + "If the game is modded and you want the original back, use Steam: right-click Buckshot Roulette, Properties, Installed Files, Verify integrity of game files.", "Nothing to restore", MessageBoxButtons.OK, MessageBoxIcon.None); return; }
            Busy(true);
            SetStatus("Restoring the original game, please wait — do not close this window.");
            new Thread(() => UnmodWorker(dir)) { IsBackground = true }.Start();
        }

        /// <summary>Restore the original game from the backup + delete mod DLLs. Throws on failure.</summary>
        public static void UnmodCore(string dir)
        {
            string gameExePath = Path.Combine(dir, GameExe);
            string backup = Path.Combine(dir, BackupName);
            // Copied rather than moved, so if the copy throws, the backup and mod files stay as
            // they were; UnmodCore itself does not check the backup exists and lets the copy
            // throw.
            File.Copy(backup, gameExePath, true);
            // Also removes prism.dll, which PatchCore never copies; each delete ignores its own
            // failure so one locked file does not stop the rest.
            foreach (var f in RemoveOnUnmod)
            {
                try { string p = Path.Combine(dir, f); if (File.Exists(p)) File.Delete(p); } catch {}
            }
            // Deleted only after the exe is restored; if this fails the leftover backup becomes
            // the source for the next patch.
            try { File.Delete(backup); } catch {} // backup is no longer needed
        }

        void UnmodWorker(string dir)
        {
            // Mirrors PatchWorker: the result is shown on the UI thread and the buttons are
            // re-enabled after the message box closes.
            try { UnmodCore(dir);
                UiInvoke(() => { SetStatus("Done. The original, unmodified Buckshot Roulette has been restored.");
                    MessageBox.Show(this, "The original Buckshot Roulette has been restored. The accessibility mod is removed.", "Restored", MessageBoxButtons.OK, MessageBoxIcon.None);
                    Busy(false); });
            }
            catch (Exception ex) { UiInvoke(() => { SetStatus("Error: " + ex.Message); MessageBox.Show(this, "Could not restore the original:\r\n" + ex.Message + "\r\n\r\nMake sure the game is closed. You can also restore it with Steam: Verify integrity of game files.", "Error", MessageBoxButtons.OK, MessageBoxIcon.None); Busy(false); }); }
        }
    }
}
