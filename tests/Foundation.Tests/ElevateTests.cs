using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Foundation.Tests
{
    /// <summary>
    /// Runs the built RallaRen.Elevate.exe under Mono in a virtual X display (xvfb-run), pressing
    /// Return until it exits so that a message box it shows is closed. The display does not reset
    /// when a key press's client disconnects, so Elevate's own connection is never refused.
    /// </summary>
    public class ElevateTests
    {
        static int RunElevate(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RallaRen.Elevate.exe");
            string script = "mono '" + exe + "' " + arguments + " & p=$!; while kill -0 $p 2>/dev/null; do sleep 1; xdotool key Return 2>/dev/null; done; wait $p";
            var start = new ProcessStartInfo("xvfb-run", "-a --server-args=-noreset sh -c \"" + script.Replace("\"", "\\\"").Replace("$", "\\$") + "\"") { UseShellExecute = false };
            using (Process process = Process.Start(start))
            {
                Assert.True(process.WaitForExit(120000));
                return process.ExitCode;
            }
        }

        [Fact]
        public void RunsTheCommandWithTheOtherArgumentsJoined()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);

            Assert.Equal(0, RunElevate("mkdir " + dir + "/a " + dir + "/b"));
            for (int i = 0; i < 50 && !Directory.Exists(dir + "/b"); i++)
                System.Threading.Thread.Sleep(100);
            Assert.True(Directory.Exists(dir + "/a") && Directory.Exists(dir + "/b"));
        }

        [Fact]
        public void AnArgumentWithASpaceStaysOneArgument()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);

            Assert.Equal(0, RunElevate("mkdir '" + dir + "/a b'"));
            for (int i = 0; i < 50 && !Directory.Exists(dir + "/a b"); i++)
                System.Threading.Thread.Sleep(100);
            Assert.True(Directory.Exists(dir + "/a b"));
            Assert.False(Directory.Exists(dir + "/a"));
        }

        [Fact]
        public void ExitCodesTellAMissingArgumentAndACommandThatCannotStart()
        {
            Assert.Equal(1, RunElevate(""));
            Assert.Equal(2, RunElevate("/nonexistent/command x"));
        }
    }
}
