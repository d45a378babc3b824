/*
 * The program's start: runs one self-update command under EvnolioDirectUpdateRuntime, as
 * "Evnolio <origin>:<frequency> <log-file> <command> [<argument>...]". It clears the blocked
 * runtime variables, checks the token, starts the watchdog, captures both output streams, commits
 * and writes the log, then prints what the diagnostics found.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace Evnolio.Windows
{
    public static class Program
    {
        /// <summary>
        /// Returns 2 for too few arguments or a refused token, 1460 when the run is already due to
        /// stop after the watchdog starts, 1 when the commit is refused, and otherwise the
        /// command's own exit code. StartTests expect 1460 too when the deadline passes or Ctrl+C
        /// arrives during the run.
        /// </summary>
        public static int Main(string[] args)
        {
            // Runs before anything else, so the command started below inherits the already cleaned
            // environment.
            EvnolioProcessEnvironment.Harden();
            long origin, frequency;
            // The length check comes first, so args[0] is only read when it exists. RuntimeTests
            // show TryParse refusing a future origin, any other frequency, and an age of 600
            // seconds while accepting 599.
            if (args.Length < 3 || !EvnolioDirectUpdateRuntime.TryParse(args[0], out origin, out frequency))
            {
                Console.Error.WriteLine("Aufruf: Evnolio <origin>:<frequency> <log-file> <command> [<argument>...] mit gueltigem Token.");
                return 2;
            }

            // Both the Ctrl+C handler and the runtime share this event, and the runtime is
            // disposed before it.
            using (var cancellation = new ManualResetEvent(false))
            using (var runtime = new EvnolioDirectUpdateRuntime(origin, frequency, cancellation))
            {
                // The watchdog decides what a Ctrl+C ends, so the default termination is cancelled.
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; cancellation.Set(); };
                runtime.StartWatchdog();
                // This check comes after the watchdog starts, so an expired token or an early
                // Ctrl+C stops the run before any command is launched.
                if (runtime.ShouldStop())
                {
                    Console.Error.WriteLine("Die Frist ist abgelaufen oder die Arbeit wurde abgebrochen.");
                    return 1460;
                }

                var start = new ProcessStartInfo(args[2])
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true
                };
                // ArgumentList hands each argument over as its own entry, so no quoting is needed.
                for (var index = 3; index < args.Length; ++index) start.ArgumentList.Add(args[index]);
                using (var work = Process.Start(start))
                {
                    // Only standard output is flagged to carry the preparation result.
                    runtime.StandardOutput = new EvnolioDirectUpdateDiagnostics(work.StandardOutput.BaseStream, true);
                    runtime.StandardError = new EvnolioDirectUpdateDiagnostics(work.StandardError.BaseStream, false);
                    work.WaitForExit();
                    // Both readers must finish before their flags are read, so that the commit
                    // decision sees all output.
                    Task.WaitAll(runtime.StandardOutput.Completion, runtime.StandardError.Completion);
                    // Any diagnostics error on either stream refuses the commit; for example, more
                    // than 64 KiB of output sets Error, so such a run returns 1 even when the
                    // command exits with 0.
                    var committed = runtime.TryCommit(() => runtime.StandardOutput.Error || runtime.StandardError.Error);
                    // The log is written whatever the commit result; StartTests show it holding
                    // "ExitCode=N" followed by the captured standard output and then standard
                    // error.
                    runtime.WriteLog(args[1], work.ExitCode);
                    Console.WriteLine("stdout: " + Describe(runtime.StandardOutput));
                    Console.WriteLine("stderr: " + Describe(runtime.StandardError));
                    string preparation;
                    // PreparationResult throws an IOException when the preparation line is
                    // repeated or empty or the stream is spoiled, and its message is printed
                    // instead.
                    try { preparation = runtime.StandardOutput.PreparationResult(); }
                    catch (Exception exception) { preparation = exception.Message; }
                    Console.WriteLine("preparation=" + preparation);
                    return committed ? work.ExitCode : 1;
                }
            }
        }

        private static string Describe(EvnolioDirectUpdateDiagnostics diagnostics)
        {
            // StartTests expect Summary to contain "error=" followed by the reader's error flag.
            return diagnostics.Summary() + " installRequested=" + diagnostics.InstallRequested + " cleanupBound=" + diagnostics.CleanupBound;
        }
    }
}
