/*
 * The tray program's icon and menu in the notification area, which turn menu choices into engine
 * runs through Program's Start, StartKept, Run and HandOver. The constructor builds the menu,
 * shows the icon, waits in the background on a named event for a quit request, registers the
 * context menu when not packaged, and starts a listening engine. Work that waits for the engine
 * runs on thread-pool threads and posts its result back through the captured ui context, so
 * message boxes and Quit run on the UI thread. Quit kills the listener, hides the icon and ends
 * the message loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace FilesDirect
{
    // The icon in the notification area, near the clock, with its menu. It keeps
    // the engine listening while it runs.
    internal sealed class Tray : ApplicationContext
    {
        private readonly NotifyIcon icon = new NotifyIcon();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        private readonly SynchronizationContext ui;
        /// <summary>
        /// Auto-reset event under the same name that Program's quit command opens and sets. It is
        /// created here, so that OpenExisting only finds it while a tray is running.
        /// </summary>
        private readonly EventWaitHandle quitSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\FilesDirectTrayQuit");
        private readonly string version;
        /// <summary>
        /// Set once in the constructor. It is null when the engine could not start, which Quit
        /// checks for.
        /// </summary>
        private Process listener;

        public Tray(bool updateNow)
        {
            // Used by pool threads to post work back to this thread. A Windows Forms context is
            // created when none is installed yet.
            ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
            version = FileVersionInfo.GetVersionInfo(Application.ExecutablePath).ProductVersion;

            var title = new ToolStripMenuItem("Files Direct " + version);
            title.Enabled = false;
            menu.Items.Add(title);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("Send files…", null, delegate { SendFiles(); });
            menu.Items.Add("Send a folder…", null, delegate { SendFolder(); });
            // Both this entry and the next start the engine with the same words and pass no paths.
            menu.Items.Add("Ask for files", null, delegate { Program.Start("open --app"); });
            menu.Items.Add("Receive by link or code", null, delegate { Program.Start("open --app"); });
            menu.Items.Add(new ToolStripSeparator());
            // A packaged copy is updated and removed through its package, so it
            // offers neither an update check nor removal here.
            if (!Program.Packaged)
            {
                menu.Items.Add("Check for updates…", null, delegate { CheckForUpdates(); });
                menu.Items.Add("Remove Files Direct…", null, delegate { RemoveApp(); });
                menu.Items.Add(new ToolStripSeparator());
            }
            menu.Items.Add("Quit Files Direct", null, delegate { Quit(); });

            icon.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            icon.Text = "Files Direct";
            icon.ContextMenuStrip = menu;
            icon.MouseClick += delegate(object s, MouseEventArgs e)
            {
                // A right click already opens the menu through ContextMenuStrip, so only the left
                // button is handled here.
                if (e.Button == MouseButtons.Left) menu.Show(Cursor.Position);
            };
            icon.Visible = true;

            // The installer and the quit command set this event to close the tray.
            ThreadPool.RegisterWaitForSingleObject(quitSignal, delegate { ui.Post(delegate { Quit(); }, null); }, null, Timeout.Infinite, true);

            // A packaged copy registers its context menu through its package.
            if (!Program.Packaged)
                ThreadPool.QueueUserWorkItem(delegate { int unused; Program.Run("menu install --app --launcher \"" + Application.ExecutablePath + "\"", out unused); });

            // Kept as a process, not started and dropped, so that Quit can kill it later.
            listener = Program.StartKept("listen --app");

            // Install is run on a pool thread because Program.Run blocks until the engine exits.
            if (updateNow && !Program.Packaged) ThreadPool.QueueUserWorkItem(delegate { Install(); });
        }

        private void SendFiles()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Choose the files to send";
                dialog.Multiselect = true;
                dialog.CheckFileExists = true;
                // HandOver returns as soon as the paths are written to the engine's standard
                // input, so the UI thread is not held.
                if (dialog.ShowDialog() == DialogResult.OK && dialog.FileNames.Length > 0)
                    Program.HandOver("send", new List<string>(dialog.FileNames));
            }
        }

        private void SendFolder()
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Choose the folder to send";
                if (dialog.ShowDialog() == DialogResult.OK && dialog.SelectedPath.Length > 0)
                    Program.HandOver("send", new List<string> { dialog.SelectedPath });
            }
        }

        private void Say(string title, string text)
        {
            MessageBox.Show(text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // The engine does the check. The tray program only decides whether to
        // ask and reports the result.
        private void CheckForUpdates()
        {
            ThreadPool.QueueUserWorkItem(delegate
            {
                int status;
                // Blocks this pool thread until the engine exits; the exit code is not used here.
                // With no JSON line, data is null and Text returns null, so state falls through to
                // the last branch.
                var data = Program.LastJson(Program.Run("update check --json", out status));
                string state = Program.Text(data, "state");
                ui.Post(delegate
                {
                    if (state == "available")
                    {
                        string next = Program.Text(data, "version");
                        if (MessageBox.Show("Files Direct " + next + " is ready. Install it now? Files Direct closes and opens again.",
                            "Files Direct", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                            ThreadPool.QueueUserWorkItem(delegate { Install(); });
                    }
                    else if (state == "current")
                    {
                        Say("Files Direct is up to date", "You have the newest version (" + version + ").");
                    }
                    else
                    {
                        // Any state other than available or current ends up here, including a
                        // failed run.
                        Say("No update", Program.Text(data, "message") ?? "Files Direct could not look for an update.");
                    }
                }, null);
            });
        }

        private void Install()
        {
            int status;
            // Unlike the check, success is judged by the exit code, not by the JSON state.
            var data = Program.LastJson(Program.Run("update install --json", out status));
            ui.Post(delegate
            {
                // A zero exit code closes the tray. Otherwise the engine's message is shown, or a
                // fallback text when there is none.
                if (status == 0) Quit();
                else Say("The update was not installed", Program.Text(data, "message") ?? "Something went wrong. Nothing was changed.");
            }, null);
        }

        // The uninstaller is silent and does not wait, so it is started and then the
        // tray steps out of the way.
        private void RemoveApp()
        {
            if (MessageBox.Show("Remove Files Direct? This takes \"Send with Files Direct\" out of the right-click menu and Send to, and removes the app. Files you sent or received stay where they are.",
                "Files Direct", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

            // The uninstaller is looked for beside this program's executable.
            string uninstaller = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "unins000.exe");
            try
            {
                var start = new ProcessStartInfo(uninstaller, "/SILENT");
                start.UseShellExecute = false;
                Process.Start(start);
            }
            catch (Exception)
            {
                // Without the uninstaller, Settings can remove it.
                Say("Remove Files Direct", "Open Settings, then Apps, find Files Direct and choose Uninstall.");
                // The tray keeps running when the uninstaller cannot be started.
                return;
            }
            Quit();
        }

        private void Quit()
        {
            // Only a listener that is still running is killed. An exception, for example when it
            // exits between the check and the kill, is ignored.
            try { if (listener != null && !listener.HasExited) listener.Kill(); } catch (Exception) {}
            icon.Visible = false;
            // Ends Application.Run in Main, which then disposes this context.
            ExitThread();
        }

        protected override void Dispose(bool disposing)
        {
            // The quit wait was registered to fire only once, and the event is closed here
            // together with the icon and the menu.
            if (disposing) { icon.Dispose(); menu.Dispose(); quitSignal.Close(); }
            base.Dispose(disposing);
        }
    }
}
