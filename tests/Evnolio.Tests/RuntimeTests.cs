/*
 * Tests EvnolioDirectUpdateRuntime in process: which tokens TryParse accepts, how cancellation and
 * a diagnostics predicate decide TryCommit and ShouldStop, and that WriteLog replaces an existing
 * file. Tokens are built from the current Stopwatch timestamp, so their age is measured in
 * Stopwatch ticks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace Evnolio.Windows.Tests
{
    public class RuntimeTests
    {
        /// <summary>
        /// Builds "&lt;origin&gt;:&lt;frequency&gt;" with the origin ticksAgo ticks before now; a
        /// negative value puts it in the future.
        /// </summary>
        private static string Token(long ticksAgo, long frequency)
        {
            return (Stopwatch.GetTimestamp() - ticksAgo) + ":" + frequency;
        }

        [Fact]
        public void TryParseRefusesFutureWrongFrequencyAndFullAge()
        {
            long origin, frequency;
            var second = Stopwatch.Frequency;

            // An origin 60 seconds in the future is refused.
            Assert.False(EvnolioDirectUpdateRuntime.TryParse(Token(-60 * second, second), out origin, out frequency));
            // A frequency other than Stopwatch.Frequency is refused.
            Assert.False(EvnolioDirectUpdateRuntime.TryParse(Token(0, second * 2), out origin, out frequency));
            // 600 seconds old is refused while 599 is accepted, so the cutoff lies between those
            // two ages.
            Assert.False(EvnolioDirectUpdateRuntime.TryParse(Token(600 * second, second), out origin, out frequency));
            Assert.True(EvnolioDirectUpdateRuntime.TryParse(Token(599 * second, second), out origin, out frequency));
            Assert.Equal(second, frequency);
        }

        [Fact]
        public void TryCommitIsRefusedOnCancellationOrDiagnosticError()
        {
            // The event is already set, so the run is cancelled before any commit.
            using (var cancellation = new ManualResetEvent(true))
            using (var runtime = new EvnolioDirectUpdateRuntime(Stopwatch.GetTimestamp(), Stopwatch.Frequency, cancellation))
            {
                Assert.False(runtime.TryCommit());
                Assert.True(runtime.ShouldStop());
            }

            using (var cancellation = new ManualResetEvent(false))
            using (var runtime = new EvnolioDirectUpdateRuntime(Stopwatch.GetTimestamp(), Stopwatch.Frequency, cancellation))
            {
                // A predicate returning true blocks the commit; one returning false commits.
                Assert.False(runtime.TryCommit(() => true));
                Assert.True(runtime.TryCommit(() => false));
                // Once committed, a later cancellation no longer makes ShouldStop true, and
                // TryCommit keeps returning true even with a failing predicate.
                cancellation.Set();
                Assert.False(runtime.ShouldStop());
                Assert.True(runtime.TryCommit(() => true));
            }
        }

        [Fact]
        public void WriteLogReplacesAnExistingLog()
        {
            var folder = Directory.CreateTempSubdirectory("evnolio-log-").FullName;
            var log = Path.Combine(folder, "update.log");
            // The old text is longer than the new log, so a write that overwrote without
            // truncating would leave its tail behind.
            File.WriteAllText(log, "old log that is longer");
            using (var cancellation = new ManualResetEvent(false))
            using (var runtime = new EvnolioDirectUpdateRuntime(Stopwatch.GetTimestamp(), Stopwatch.Frequency, cancellation))
            {
                runtime.WriteLog(log, 5);
            }

            Assert.Equal("ExitCode=5" + Environment.NewLine, File.ReadAllText(log));
            // Only the log itself may remain in the folder afterward.
            Assert.Single(Directory.GetFiles(folder));
        }
    }
}
