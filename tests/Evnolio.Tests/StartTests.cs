/*
 * Starts the built program as a separate process through the dotnet host and drives it with real
 * shell commands. It checks exit codes, the log file and the printed diagnostics for a normal run,
 * a refused token, the deadline and Ctrl+C. The commands use sh, sleep, kill and /proc, so these
 * tests need a Unix-like system with procfs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Evnolio.Windows.Tests
{
    // Runs the program as a user does: dotnet Evnolio.dll <token> <log-file> <command>...
    public class StartTests
    {
        /// <summary>
        /// One temporary folder per test instance, never deleted.
        /// </summary>
        private readonly string folder = Directory.CreateTempSubdirectory("evnolio-start-").FullName;

        private static string Token(int secondsAgo)
        {
            return (Stopwatch.GetTimestamp() - secondsAgo * Stopwatch.Frequency) + ":" + Stopwatch.Frequency;
        }

        private static Process Start(string token, string log, params string[] command)
        {
            // Falls back to "dotnet" on PATH when DOTNET_HOST_PATH is unset.
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // The assembly that defines EvnolioDirectUpdateRuntime is the program itself, passed
            // to the host as the dll to run.
            start.ArgumentList.Add(typeof(EvnolioDirectUpdateRuntime).Assembly.Location);
            start.ArgumentList.Add(token);
            start.ArgumentList.Add(log);
            foreach (var argument in command) start.ArgumentList.Add(argument);
            return Process.Start(start);
        }

        private static int Finish(Process program, out string output)
        {
            // Standard error is read asynchronously while standard output is read to the end, so
            // neither pipe can fill up and stall the child.
            var error = program.StandardError.ReadToEndAsync();
            output = program.StandardOutput.ReadToEnd();
            // Waits at most 60 seconds so that a hung program fails the test instead of blocking
            // it.
            Assert.True(program.WaitForExit(60000));
            error.Wait();
            return program.ExitCode;
        }

        [Fact]
        public void RunsTheCommandAndLogsBothOutputs()
        {
            var log = Path.Combine(folder, "update.log");
            string output;
            // Standard output gets an install marker ending in "\n" and a preparation line ending
            // in "\r\n", standard error gets "warn", and the command exits with 3.
            var code = Finish(Start(Token(0), log, "sh", "-c", "printf 'EVNOLIO_DU_INSTALL\\nEVNOLIO_PREP=ok\\r\\n'; printf 'warn\\n' >&2; exit 3"), out output);

            Assert.Equal(3, code);
            // The log holds the exit line and then the captured standard output and standard error
            // bytes exactly as written, with the "\r\n" kept.
            Assert.Equal("ExitCode=3" + Environment.NewLine + "EVNOLIO_DU_INSTALL\nEVNOLIO_PREP=ok\r\nwarn\n", File.ReadAllText(log));
            Assert.Matches("stdout: .* error=False installRequested=True cleanupBound=False", output);
            Assert.Contains("preparation=ok", output);
        }

        [Fact]
        public void RefusedTokenStartsNothing()
        {
            var log = Path.Combine(folder, "update.log");
            // The first token's frequency is off by one and the second has no colon; both must end
            // with exit code 2.
            foreach (var token in new[] { Stopwatch.GetTimestamp() + ":" + (Stopwatch.Frequency + 1), Stopwatch.GetTimestamp().ToString() })
            {
                string output;
                Assert.Equal(2, Finish(Start(token, log, "true"), out output));
            }

            // A refused token leaves no log behind.
            Assert.False(File.Exists(log));
        }

        [Fact]
        public void WatchdogEndsTheRunAtTheDeadline()
        {
            var log = Path.Combine(folder, "update.log");
            var clock = Stopwatch.StartNew();
            string output;

            // The token is already 594 seconds old, so the 600-second limit falls about 6 seconds
            // into the 30-second sleep. The exit code 1460 is seen as 1460 & 255 = 180, because a
            // Unix exit status keeps only its low 8 bits.
            Assert.Equal(1460 & 255, Finish(Start(Token(594), log, "sleep", "30"), out output));
            // Finishing well under 20 seconds shows the run did not wait for the sleep to end.
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20));
            Assert.False(File.Exists(log));
        }

        [Fact]
        public void CtrlCEndsTheCommandAndTheProgram()
        {
            var log = Path.Combine(folder, "update.log");
            var pidFile = Path.Combine(folder, "command.pid");
            // The pid is written to a temporary file and then moved, so the file only appears once
            // complete; exec makes sleep keep the shell's pid.
            var program = Start(Token(0), log, "sh", "-c", "echo $$ > '" + pidFile + ".tmp'; mv '" + pidFile + ".tmp' '" + pidFile + "'; exec sleep 30");
            while (!File.Exists(pidFile) && !program.HasExited) Thread.Sleep(20);
            var command = int.Parse(File.ReadAllText(pidFile).Trim());

            // SIGINT goes only to the program, not to the command, so the last assertion shows
            // that the program ended the command itself.
            Process.Start("kill", new[] { "-INT", program.Id.ToString() }).WaitForExit();
            string output;

            Assert.Equal(1460 & 255, Finish(program, out output));
            Assert.False(File.Exists(log));
            Assert.False(Running(command));
        }

        // A killed command whose parent is gone may stay a zombie until it is reaped.
        private static bool Running(int pid)
        {
            try
            {
                var stat = File.ReadAllText("/proc/" + pid + "/stat");
                // The state letter follows the last ')' and one space, since the process name
                // inside the parentheses may itself contain ')'; a zombie, 'Z', counts as not
                // running.
                return stat[stat.LastIndexOf(')') + 2] != 'Z';
            }
            catch (IOException)
            {
                // A missing /proc entry means the process is gone.
                return false;
            }
        }
    }
}
