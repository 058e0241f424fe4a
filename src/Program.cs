using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Web.Script.Serialization;

namespace FilesDirect
{
    internal static class Program
    {
        private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        private static string Node { get { return Path.Combine(Here, "node.exe"); } }
        private static string Engine { get { return Path.Combine(Here, "files-direct.mjs"); } }

        private static bool? packaged;

        // True when this copy runs from an app package. A packaged copy is
        // updated through its package, so it must not try to self-update.
        public static bool Packaged
        {
            get
            {
                // Worked out once and cached, since the process cannot gain or lose a package
                // identity while it runs.
                if (packaged == null)
                {
                    // 15700 is the status returned when the process has no package identity; any
                    // other result, including "buffer too small" for this zero-length probe, means
                    // it runs packaged. If the import fails, the copy is treated as unpackaged.
                    try { int length = 0; packaged = GetCurrentPackageFullName(ref length, null) != 15700; }
                    catch (Exception) { packaged = false; }
                }
                return packaged.Value;
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetCurrentPackageFullName(ref int length, StringBuilder name);

        [STAThread]
        private static int Main(string[] args)
        {
            // A "verb" or "sendto" call must carry at least one path; with none it exits with
            // status 2 and starts nothing.
            if (args.Length >= 1 && (args[0] == "verb" || args[0] == "sendto"))
            {
                if (args.Length < 2) return 2;
                // The mode word itself is dropped, so only the paths after it are handed over.
                return HandOver(args[0], new List<string>(args).GetRange(1, args.Length - 1));
            }

            // A selection this long (thousands of files at once) is handed over through
            // standard input, because it would not fit on a command line.
            if (args.Length == 1 && args[0] == "paths-stdin") return FromStdin();

            // Asks the running tray program to close. Kept separate from
            // hand-over and from the full uninstall.
            if (args.Length >= 1 && args[0] == "quit")
            {
                // If no tray is running, the named event does not exist and opening it throws, so
                // quitting with no tray still succeeds.
                try { EventWaitHandle.OpenExisting(@"Local\FilesDirectTrayQuit").Set(); }
                catch (Exception) {}
                return 0;
            }

            // One tray area icon, no matter how many times it is started.
            bool createdNew;
            // The mutex is held for the whole run of the message loop; releasing it earlier would
            // let a second tray start.
            using (new Mutex(true, @"Local\FilesDirectTray", out createdNew))
            {
                // A later start exits quietly with success, so launchers do not report an error.
                if (!createdNew) return 0;

                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);
                bool updateNow = Array.IndexOf(args, "--update-now") >= 0;
                using (var tray = new Tray(updateNow))
                    Application.Run(tray);
            }
            return 0;
        }

        private static int FromStdin()
        {
            var paths = new List<string>();
            using (var input = Console.OpenStandardInput())
            using (var memory = new MemoryStream())
            {
                input.CopyTo(memory);
                byte[] bytes = memory.ToArray();
                // Paths are separated by a zero byte, and by nothing else, so a file name
                // that happens to begin with the two characters "--" cannot be taken for
                // a program option.
                int from = 0;
                for (int at = 0; at < bytes.Length; at++)
                {
                    if (bytes[at] != 0) continue;
                    // Empty pieces, from two zero bytes in a row, are skipped. Bytes after the
                    // last zero byte are never added, so the final path must also end with a zero
                    // byte.
                    if (at > from) paths.Add(new UTF8Encoding(false).GetString(bytes, from, at - from));
                    from = at + 1;
                }
            }
            // Status 2 matches the missing-path case of the command-line hand-over.
            if (paths.Count == 0) return 2;
            return HandOver("send", paths);
        }

        private static ProcessStartInfo EngineStart(string words)
        {
            return new ProcessStartInfo
            {
                FileName = Node,
                Arguments = "\"" + Engine + "\" " + words,
                WorkingDirectory = Here,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
        }

        // Hands the paths to the running app and finishes immediately.
        public static int HandOver(string mode, List<string> paths)
        {
            var absolute = new List<string>();
            // Paths are made absolute here, because the engine runs in the install folder, not the
            // caller's folder.
            foreach (var one in paths) absolute.Add(Path.GetFullPath(one));

            // Only the file-manager verb asks the engine to gather the selection; "sendto" and the
            // tray dialogs send at once.
            string gather = mode == "verb" ? "--gather " : "";
            var start = EngineStart("open --app " + gather + "--paths-stdin");
            start.RedirectStandardInput = true;
            // Disposing the process object releases its handle; the engine runs on.
            using (var process = Process.Start(start))
            // Closing the stream ends the engine's input, which tells it the list is complete. The
            // method does not wait for the engine to exit.
            using (Stream input = process.StandardInput.BaseStream)
            {
                // Each path is written as UTF-8 without a byte-order mark and
                // ended by a zero byte.
                var utf8 = new UTF8Encoding(false);
                foreach (var one in absolute)
                {
                    byte[] bytes = utf8.GetBytes(one);
                    input.Write(bytes, 0, bytes.Length);
                    input.WriteByte(0);
                }
            }
            return 0;
        }

        // Starts the engine and does not wait.
        public static void Start(string words)
        {
            try { Process.Start(EngineStart(words)).Dispose(); }
            catch (Exception) {}
        }

        // Starts the engine, does not wait, and returns its process. null if it cannot start.
        public static Process StartKept(string words)
        {
            try { return Process.Start(EngineStart(words)); }
            catch (Exception) { return null; }
        }

        // Runs the engine, keeps its output and exit code.
        public static string Run(string words, out int status)
        {
            var start = EngineStart(words);
            start.RedirectStandardOutput = true;
            try
            {
                using (var process = Process.Start(start))
                {
                    // Output is read to the end before waiting, so a full pipe cannot leave both
                    // processes waiting on each other.
                    string output = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    status = process.ExitCode;
                    return output;
                }
            }
            catch (Exception bad)
            {
                // 127 marks an engine that could not be started, and the exception message stands
                // in for its output.
                status = 127;
                return bad.Message;
            }
        }

        // The last JSON line of the output, or null if there is none.
        public static Dictionary<string, object> LastJson(string output)
        {
            var lines = output.Split('\n');
            var json = new JavaScriptSerializer();
            for (int at = lines.Length - 1; at >= 0; at--)
            {
                string line = lines[at].Trim();
                // Earlier lines can be plain log text; only lines starting with "{" are tried, and
                // one that does not parse is skipped in favour of an earlier one.
                if (!line.StartsWith("{")) continue;
                try { return json.DeserializeObject(line) as Dictionary<string, object>; }
                catch (Exception) { continue; }
            }
            return null;
        }

        public static string Text(Dictionary<string, object> data, string key)
        {
            object value;
            // A missing data set, a missing key and a null value all give null, so callers can
            // fall back with "??".
            if (data == null || !data.TryGetValue(key, out value) || value == null) return null;
            return value.ToString();
        }

    }
}
