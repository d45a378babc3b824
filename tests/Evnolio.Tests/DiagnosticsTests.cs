/*
 * Feeds fixed byte sequences to EvnolioDirectUpdateDiagnostics through a memory stream and checks
 * which marker lines it recognises, when it sets Error, and how much output it keeps. Read waits
 * on the Completion task before any property is read, so each assertion sees a fully consumed
 * stream.
 */
using System.IO;
using System.Text;
using Xunit;

namespace Evnolio.Windows.Tests
{
    public class DiagnosticsTests
    {
        // Bytes are given as Latin-1 text, so "\xFF" stands for the single byte 0xFF.
        private static EvnolioDirectUpdateDiagnostics Read(string bytes, bool preparation)
        {
            // The second argument marks the reader that may carry the preparation result, as
            // Program does for standard output.
            var diagnostics = new EvnolioDirectUpdateDiagnostics(new MemoryStream(Encoding.Latin1.GetBytes(bytes)), preparation);
            diagnostics.Completion.Wait();
            return diagnostics;
        }

        [Fact]
        public void FindsPreparationResultAndWholeMarkerLines()
        {
            // Lines may end in "\r\n" or "\n", and the test expects all three markers to be found
            // either way.
            var output = Read("EVNOLIO_DU_INSTALL\r\nEVNOLIO_PREP=ok\r\nEVNOLIO_CLEANUP_BOUND\n", true);
            // A marker counts only as a whole line, so trailing text after it leaves
            // InstallRequested false.
            var extra = Read("EVNOLIO_DU_INSTALL extra\n", false);
            // With 4093 'a' bytes first, the four escaped bytes sit at offsets 4093 to 4096 and
            // the newline at 8192, so the marker line starts at offset 8193; the read must still
            // finish without Error and find it.
            var split = Read(new string('a', 4093) + "\xF0\x9F\x98\x80" + new string('a', 4095) + "\nEVNOLIO_DU_INSTALL\n", false);

            Assert.False(output.Error);
            Assert.Equal("ok", output.PreparationResult());
            Assert.True(output.InstallRequested);
            Assert.True(output.CleanupBound);
            Assert.False(extra.InstallRequested);
            Assert.False(split.Error);
            Assert.True(split.InstallRequested);
        }

        /// <summary>
        /// Each case spoils the preparation result: a repeated line, an empty value, a following
        /// line holding the lone byte 0xFF, or a stream ending on the lone byte 0xC3 with no
        /// newline.
        /// </summary>
        [Theory]
        [InlineData("EVNOLIO_PREP=ok\nEVNOLIO_PREP=ok\n")]
        [InlineData("EVNOLIO_PREP=\n")]
        [InlineData("EVNOLIO_PREP=ok\n\xFF\n")]
        [InlineData("EVNOLIO_PREP=ok\n\xC3")]
        public void PoisonedPreparationIsAnError(string bytes)
        {
            var output = Read(bytes, true);

            Assert.True(output.Error);
            Assert.Throws<IOException>(() => output.PreparationResult());
        }

        [Fact]
        public void KeepsOnlyTheFirst64KiB()
        {
            // With 70000 bytes against a 65536-byte limit, the log receives 65536 bytes, Discarded
            // counts 70000 - 65536 = 4464, and Error is set.
            var output = Read(new string('a', 70000), false);
            var log = new MemoryStream();

            output.WriteTo(log);

            Assert.True(output.Error);
            Assert.Equal(65536, log.Length);
            Assert.Equal(70000 - 65536, output.Discarded);
        }
    }
}
