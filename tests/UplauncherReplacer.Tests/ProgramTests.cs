using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace UplauncherReplacer.Tests
{
    // The program kills every UpLauncher and uplauncherv2 on the machine, so these tests stay in
    // one class and run one at a time.
    public class ProgramTests : IDisposable
    {
        // The tests run from tests/UplauncherReplacer.Tests/bin/<Configuration>/net10.0.
        static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
        /// <summary>
        /// Five Parent steps climb from net10.0 through the configuration, bin, test project and
        /// tests folders to the repository root.
        /// </summary>
        static readonly string Root = Output.Parent.Parent.Parent.Parent.Parent.FullName;
        /// <summary>
        /// The program build is taken from the same configuration folder as the running tests.
        /// </summary>
        static readonly string Exe = Path.Combine(Root, "src", "bin", Output.Parent.Name, "net48", "UplauncherReplacer.exe");

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        readonly string dir = Directory.CreateTempSubdirectory("launcher").FullName;
        readonly List<Process> started = new List<Process>();

        string BuildStandIn(string name)
        {
            string path = Path.Combine(dir, name);
            // The stub is compiled as a native binary, so the .exe names are run directly, not
            // through mono.
            Process cc = Process.Start("cc", new[] { "-o", path, Path.Combine(Root, "stubs", "UpLauncher.c") });
            cc.WaitForExit();
            Assert.Equal(0, cc.ExitCode);
            return path;
        }

        // Returns once the stand-in has written its process id to launched.txt.
        Process StartStandIn(string name)
        {
            // The line count is taken before the start so a new line proves that this process has
            // reached its write.
            int launched = Launched().Length;
            Process proc = Process.Start(new ProcessStartInfo(Path.Combine(dir, name)) { WorkingDirectory = dir });
            started.Add(proc);
            while (Launched().Length == launched) System.Threading.Thread.Sleep(50);
            return proc;
        }

        int[] Launched()
        {
            string path = Path.Combine(dir, "launched.txt");
            return File.Exists(path) ? File.ReadAllLines(path).Select(int.Parse).ToArray() : new int[0];
        }

        string Run(params string[] args)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            info.ArgumentList.Add(Exe);
            foreach (string arg in args) info.ArgumentList.Add(arg);
            info.Environment["MONO_IOMAP"] = "all";
            Process proc = Process.Start(info);
            // With input closed, any read from the keyboard ends at once instead of blocking the
            // program.
            proc.StandardInput.Close();
            // A launcher that the program starts inherits its output, so the output ends only
            // when no launcher was started.
            Task<string> output = proc.StandardOutput.ReadToEndAsync();
            Assert.True(proc.WaitForExit(60000));
            // If a launcher still holds the pipe, the read times out and the test gets an empty
            // string.
            return output.Wait(2000) ? output.Result : "";
        }

        // A process that runs has an exe link; a killed one has none, even before it is reaped.
        bool RunsLauncher(int pid)
        {
            // The link is compared with the launcher's own path, so a process running some other
            // binary does not count.
            try { return new FileInfo("/proc/" + pid + "/exe").LinkTarget == Path.Combine(dir, "UpLauncher.exe"); }
            catch (IOException) { return false; }
        }

        public void Dispose()
        {
            foreach (Process proc in started) try { proc.Kill(); } catch { }
            // Ids in launched.txt also cover launchers the program started, which are not in
            // started.
            foreach (int pid in Launched()) try { Process.GetProcessById(pid).Kill(); } catch { }
            Directory.Delete(dir, true);
        }

        [Fact]
        public void ReplacesTheLauncherWithTheUpdateAndStartsIt()
        {
            Directory.CreateDirectory(Path.Combine(dir, "majs"));
            string update = BuildStandIn("majs/UpLauncher.exe");
            // The appended text makes the update's bytes differ from the current launcher, so the
            // copy can be told apart.
            File.AppendAllText(update, "update");
            byte[] updateBytes = File.ReadAllBytes(update);
            File.Copy(BuildStandIn("UpLauncher.exe"), Path.Combine(dir, "uplauncherv2.exe"));
            File.WriteAllText(Path.Combine(dir, "checksum.zennevio"), "sum");
            Process[] old = { StartStandIn("UpLauncher.exe"), StartStandIn("uplauncherv2.exe") };

            Run();

            Assert.All(old, proc => Assert.True(proc.WaitForExit(5000)));
            Assert.Equal(updateBytes, File.ReadAllBytes(Path.Combine(dir, "UpLauncher.exe")));
            Assert.False(Directory.Exists(Path.Combine(dir, "majs")));
            Assert.False(File.Exists(Path.Combine(dir, "checksum.zennevio")));
            Assert.False(File.Exists(Path.Combine(dir, "error.txt")));
            Assert.Equal(3, Launched().Length);
            Assert.True(RunsLauncher(Launched()[2]));
        }

        [Fact]
        public void RestartInAnyCaseOnlyRestartsTheLauncher()
        {
            Directory.CreateDirectory(Path.Combine(dir, "majs"));
            BuildStandIn("majs/UpLauncher.exe");
            BuildStandIn("UpLauncher.exe");
            File.WriteAllText(Path.Combine(dir, "checksum.zennevio"), "sum");
            Process old = StartStandIn("UpLauncher.exe");

            Run("-RESTART");

            Assert.True(old.WaitForExit(5000));
            // Two ids are expected: the old launcher and its restart, while the update folder and
            // checksum stay untouched.
            Assert.Equal(2, Launched().Length);
            Assert.True(RunsLauncher(Launched()[1]));
            Assert.True(File.Exists(Path.Combine(dir, "majs", "UpLauncher.exe")));
            Assert.True(File.Exists(Path.Combine(dir, "checksum.zennevio")));
        }

        [Fact]
        public void AFailedReplacementIsReportedAndStartsNothing()
        {
            // With no majs folder there is no update to copy, so the replacement fails.
            byte[] oldBytes = File.ReadAllBytes(BuildStandIn("UpLauncher.exe"));

            string output = Run();

            Assert.Contains("Impossible de remplacer UpLauncher.exe !", output);
            Assert.Contains("Exception", File.ReadAllText(Path.Combine(dir, "error.txt")));
            Assert.Equal(oldBytes, File.ReadAllBytes(Path.Combine(dir, "UpLauncher.exe")));
            Assert.Empty(Launched());
        }
    }
}
