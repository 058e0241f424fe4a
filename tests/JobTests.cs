using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Every test reads the one files-direct.log that the engine stand-in writes beside the exe.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FilesDirect
{
    public class JobTests : IDisposable
    {
        private static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string LogFile = Path.Combine(Here, "files-direct.log");
        // The caller's folder, which is not the exe's.
        private readonly string caller = Path.Combine(Path.GetTempPath(), "files-direct-test-" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            Directory.CreateDirectory(caller);
            // Clearing the log here means Log(count) sees only this test's lines, so fixed indexes
            // such as Log(3)[2] hold.
            File.Delete(LogFile);
        }

        public void Dispose()
        {
            Directory.Delete(caller, true);
        }

        // Runs FilesDirect.exe as a user does and gives its exit status.
        private int Exe(string arguments, byte[] input = null, string latest = null)
        {
            var start = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, "FilesDirect.exe") + "\" " + arguments)
            {
                WorkingDirectory = caller,
                UseShellExecute = false,
                RedirectStandardInput = true
            };
            // Set only when asked for, so other runs inherit the test process's environment
            // unchanged.
            if (latest != null) start.EnvironmentVariables["FILES_DIRECT_LATEST"] = latest;
            using (var process = Process.Start(start))
            {
                // Stdin is closed even when there is no input, so a program reading it sees end of
                // input instead of waiting until the timeout.
                using (var stream = process.StandardInput.BaseStream)
                    if (input != null) stream.Write(input, 0, input.Length);
                bool exited = process.WaitForExit(30000);
                // On timeout the process is killed before the assert fails, so a hung run does not
                // outlive the test.
                if (!exited) process.Kill();
                Assert.True(exited, "FilesDirect.exe " + arguments + " did not exit");
                return process.ExitCode;
            }
        }

        // The engine's log once it holds at least this many lines; the engine runs on after the hand-over returns.
        private static string[] Log(int count)
        {
            string[] lines = new string[0];
            // Up to 100 polls of 100 ms, about ten seconds; if the count is never reached, the
            // last read is returned (empty if the file never appeared) and the caller's assert
            // fails on its content.
            for (int tries = 0; tries < 100 && lines.Length < count; tries++)
            {
                Thread.Sleep(100);
                if (File.Exists(LogFile)) lines = File.ReadAllLines(LogFile);
            }
            return lines;
        }

        private string InCaller(string name)
        {
            return Path.Combine(caller, name);
        }

        [Fact]
        public void VerbGathersAbsolutePathsAndNeedsOne()
        {
            Assert.Equal(2, Exe("verb"));
            Assert.Equal(0, Exe("verb a.txt \"b c.txt\""));
            // Relative names are resolved against the caller's folder, not the exe's, the quoted
            // "b c.txt" stays one path, and fields are tab-separated.
            Assert.Equal(new[] { "open --app --gather --paths-stdin\t" + InCaller("a.txt") + "\t" + InCaller("b c.txt") }, Log(1));
        }

        [Fact]
        public void SendToSendsWithoutGathering()
        {
            Assert.Equal(0, Exe("sendto a.txt"));
            Assert.Equal(new[] { "open --app --paths-stdin\t" + InCaller("a.txt") }, Log(1));
        }

        [Fact]
        public void PathsStdinTakesOnlyZeroEndedPieces()
        {
            Assert.Equal(2, Exe("paths-stdin", new byte[0]));
            // From "x\0\0y é\0tail" only "x" and "y é" are sent: the empty piece between two zeros
            // and the unterminated "tail" are dropped.
            Assert.Equal(0, Exe("paths-stdin", Encoding.UTF8.GetBytes("x\0\0y é\0tail")));
            Assert.Equal(new[] { "open --app --paths-stdin\t" + InCaller("x") + "\t" + InCaller("y é") }, Log(1));
        }

        [Fact]
        public void QuitWithNoTraySucceeds()
        {
            Assert.Equal(0, Exe("quit"));
        }

        [Fact]
        public void UpdateNowInstallsAndQuits()
        {
            Assert.Equal(0, Exe("--update-now", latest: "9.9.9"));
            // Waits for three lines but checks only that one of them is the install command.
            Assert.Contains("update install --json", Log(3));
        }

        [Fact]
        public void TrayInstallsMenuListensSendsAndQuits()
        {
            using (var tray = new Tray(false))
            {
                // Contains is used because the order of the two start-up lines is not assumed.
                var lines = Log(2);
                Assert.Contains("menu install --app --launcher " + Application.ExecutablePath, lines);
                Assert.Contains("listen --app", lines);

                // Reads private fields by name, so renaming "menu" or "listener" in Tray breaks
                // this test.
                var menu = (ContextMenuStrip)typeof(Tray).GetField("menu", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
                var listener = (Process)typeof(Tray).GetField("listener", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);

                menu.Items.Cast<ToolStripItem>().First(item => item.Text == "Ask for files").PerformClick();
                // After the two start-up lines the click's command is the third, index 2.
                Assert.Equal("open --app", Log(3)[2]);

                menu.Items.Cast<ToolStripItem>().First(item => item.Text == "Quit Files Direct").PerformClick();
                Assert.True(listener.WaitForExit(10000), "the listener still runs");
            }
        }

        [Fact]
        public void LastJsonTakesTheLastObjectLine()
        {
            // The broken and plain lines do not parse as objects, so the second object line is the
            // last one taken.
            var data = Program.LastJson("{\"state\":\"current\"}\n{\"state\":\"available\"}\n{broken\nplain log\n");
            Assert.Equal("available", Program.Text(data, "state"));
            Assert.Null(Program.LastJson("no json here\n"));
        }

        [Fact]
        public void TextIsNullForNoDataMissingKeyAndNullValue()
        {
            Assert.Null(Program.Text(null, "state"));
            // A JSON null reads the same as a missing key.
            var data = Program.LastJson("{\"message\":null}");
            Assert.Null(Program.Text(data, "state"));
            Assert.Null(Program.Text(data, "message"));
        }
    }
}
