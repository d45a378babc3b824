/*
 * Runs self-update work under a ten-minute deadline measured in Stopwatch ticks, and captures
 * child-process output. EvnolioDirectUpdateRuntime checks an "origin:frequency" token, puts the
 * current process in a job object and starts a watchdog thread. The watchdog ends the job when
 * cancellation is signalled or WorkDeadline passes. TryCommit and the watchdog decide under the
 * same lock, so once work is committed no termination follows. Each
 * EvnolioDirectUpdateDiagnostics reads one stream on a background task, keeping the first 64 KiB,
 * checking UTF-8 and spotting marker lines. WriteLog then stores the exit code and both retained
 * outputs.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Evnolio.Windows
{
    // Runs update work against a monotone deadline.  A job object and a
    // watchdog thread stop the process once the deadline passes or the
    // cancellation handle is signalled, unless the work has been committed.
    internal sealed class EvnolioDirectUpdateRuntime : IDisposable
    {
        /// <summary>
        /// The job handle is held in a SafeFileHandle, so disposing it closes the native handle.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] static extern SafeFileHandle CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool AssignProcessToJobObject(SafeFileHandle job, IntPtr process);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetInformationJobObject(SafeFileHandle job, int kind, ref ExtendedLimit limits, uint length);
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool TerminateJobObject(SafeFileHandle job, uint code);

        /// <summary>
        /// These structs follow the native extended-limit layout field by field in sequential
        /// order. Only Basic.Flags is ever set; everything else stays zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] struct BasicLimit { public long ProcessTime; public long JobTime; public uint Flags; public UIntPtr MinWorkingSet; public UIntPtr MaxWorkingSet; public uint ActiveProcesses; public UIntPtr Affinity; public uint Priority; public uint Scheduling; }
        [StructLayout(LayoutKind.Sequential)] struct IoCounters { public ulong ReadOperationCount, WriteOperationCount, OtherOperationCount, ReadTransferCount, WriteTransferCount, OtherTransferCount; }
        [StructLayout(LayoutKind.Sequential)] struct ExtendedLimit { public BasicLimit Basic; public IoCounters Io; public UIntPtr ProcessMemory, JobMemory, PeakProcessMemory, PeakJobMemory; }

        /// <summary>
        /// The whole budget, counted from Origin. TryParse rejects tokens older than this, while
        /// WorkDeadline stops ReserveMilliseconds earlier.
        /// </summary>
        internal const int TotalMilliseconds = 600000;
        internal const int ReserveMilliseconds = 5000;
        internal readonly long Origin;
        internal readonly long Frequency;
        internal readonly long WorkDeadline;
        internal EvnolioDirectUpdateDiagnostics StandardOutput;
        internal EvnolioDirectUpdateDiagnostics StandardError;
        private readonly object decision = new();
        private readonly ManualResetEvent finished = new(false);
        private readonly WaitHandle cancel;
        private Thread watcher;
        private SafeFileHandle job;
        private bool committed;
        private bool stopped;
        private bool disposed;

        internal EvnolioDirectUpdateRuntime(long origin, long frequency, WaitHandle cancellation)
        {
            long current = Stopwatch.GetTimestamp();
            // Frequency must equal this machine's Stopwatch.Frequency, and origin must be a
            // positive timestamp that is not in the future.
            if (frequency != Stopwatch.Frequency || origin <= 0 || origin > current) throw new ArgumentException("Invalid monotone preparation origin");
            // Multiplying before dividing keeps precision, and checked throws on overflow instead
            // of wrapping. With frequency 10,000,000: 10,000,000 * 595,000 / 1000 = 5,950,000,000
            // ticks after origin.
            Origin = origin; Frequency = frequency; cancel = cancellation;
            // The last five seconds of the ten-minute contract are reserved;
            // no work may begin after this deadline.
            WorkDeadline = checked(origin + frequency * (TotalMilliseconds - ReserveMilliseconds) / 1000);
        }

        /// <summary>
        /// Builds the log in a uniquely named sibling file. CreateNew fails if that file exists.
        /// The log holds an ExitCode header, then retained stdout, then retained stderr, with no
        /// separator between them. Flush(true) pushes the data to disk before the file replaces the
        /// old log.
        /// </summary>
        internal void WriteLog(string path, int result)
        {
            string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                byte[] header = Encoding.UTF8.GetBytes("ExitCode=" + result + Environment.NewLine);
                stream.Write(header, 0, header.Length);
                if (StandardOutput != null) StandardOutput.WriteTo(stream);
                if (StandardError != null) StandardError.WriteTo(stream);
                stream.Flush(true);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(temporary, path);
        }

        /// <summary>
        /// Expects exactly one colon. It fails when frequency differs from Stopwatch.Frequency,
        /// when origin lies in the future, or when the token's age reaches the full 600 s. With
        /// frequency 10,000,000 that age limit is 6,000,000,000 ticks.
        /// </summary>
        internal static bool TryParse(string token, out long origin, out long frequency)
        {
            origin = frequency = 0;
            string[] parts = token.Split(':');
            return parts.Length == 2 && long.TryParse(parts[0], out origin) && long.TryParse(parts[1], out frequency) && origin > 0 && frequency == Stopwatch.Frequency && origin <= Stopwatch.GetTimestamp() && Stopwatch.GetTimestamp() - origin < frequency * TotalMilliseconds / 1000;
        }

        /// <summary>
        /// Polls cancellation without blocking. Once stopped is set it stays set, and a committed
        /// runtime never becomes stopped.
        /// </summary>
        internal bool ShouldStop()
        {
            lock (decision)
            {
                if (!committed && (cancel.WaitOne(0) || Stopwatch.GetTimestamp() >= WorkDeadline)) stopped = true;
                return stopped;
            }
        }
        /// <summary>
        /// Idempotent after success. It refuses when a stop is already decided or diagnosticError
        /// reports one. It clears the job's kill flag so closing the handle no longer ends the
        /// process, then sets finished so the watchdog loop exits. The nested ShouldStop call
        /// reuses the held lock.
        /// </summary>
        internal bool TryCommit(Func<bool> diagnosticError = null)
        {
            lock (decision)
            {
                if (committed) return true;
                if (ShouldStop() || (diagnosticError != null && diagnosticError())) return false;
                if (job != null) SetJobLimits(0);
                committed = true;
                finished.Set();
                return true;
            }
        }

        /// <summary>
        /// Must run before work starts and only once, since job and watcher are overwritten. The
        /// flag is set before the process joins the job, so the process never sits in the job
        /// without it.
        /// </summary>
        internal void StartWatchdog()
        {
            job = CreateJobObject(IntPtr.Zero, null);
            if (job.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error());
            try
            {
                SetJobLimits(0x00002000); // kills the processes in the job once its last handle closes.
                using (Process current = Process.GetCurrentProcess()) if (!AssignProcessToJobObject(job, current.Handle)) throw new Win32Exception(Marshal.GetLastWin32Error());
                // Checks every 10 ms until finished is set by TryCommit or Dispose. Checking
                // ShouldStop under the lock means a commit cannot slip in between the check and
                // the termination.
                watcher = new Thread(delegate() {
                    while (!finished.WaitOne(10))
                    {
                        lock (decision)
                        {
                            if (!ShouldStop()) continue;
                            // Termination is decided under the same lock that
                            // commits.  If it is refused, the process exits itself.
                            if (!TerminateJobObject(job, 1460)) Environment.Exit(1460);
                            break;
                        }
                    }
                });
                // A background thread does not keep the process alive on its own.
                watcher.IsBackground = true;
                watcher.Start();
            }
            catch
            {
                // Clears the kill flag before closing the handle. If the process was already
                // assigned, closing the handle would otherwise end it.
                SetJobLimits(0);
                job.Dispose(); job = null;
                throw;
            }
        }

        /// <summary>
        /// Replaces the job's whole limit set; every field other than the flags is passed as zero.
        /// </summary>
        private void SetJobLimits(uint flags)
        {
            ExtendedLimit limits = new ExtendedLimit();
            limits.Basic.Flags = flags;
            int extendedKind = 9;
            if (!SetInformationJobObject(job, extendedKind, ref limits, (uint)Marshal.SizeOf(typeof(ExtendedLimit)))) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        /// <summary>
        /// Marks disposal once, wakes the watchdog and clears the kill flag before closing the job,
        /// so the process survives disposal.
        /// </summary>
        public void Dispose()
        {
            lock (decision)
            {
                if (disposed) return;
                disposed = true;
                finished.Set();
                if (job != null) { SetJobLimits(0); job.Dispose(); job = null; }
            }
            // Joins outside the lock because the watchdog takes the same lock; joining inside it
            // could deadlock. finished is disposed only after the thread has stopped waiting on
            // it.
            if (watcher != null) watcher.Join();
            finished.Dispose();
        }
    }

    // Output is not buffered outside Read's block.  Bytes beyond 64 KiB in one
    // stream are only counted and ignored to EOF.
    public sealed class EvnolioDirectUpdateDiagnostics
    {
        private readonly Stream input;
        /// <summary>
        /// Holds the first 64 KiB of the stream for WriteTo. Later bytes are only counted in
        /// discarded.
        /// </summary>
        private readonly byte[] retained = new byte[64 * 1024];
        private readonly byte[] block = new byte[4096];
        private readonly char[] decoded = new char[4097];
        /// <summary>
        /// Holds the current line, up to 1024 bytes, for exact marker matching.
        /// </summary>
        private readonly byte[] frame = new byte[1024];
        /// <summary>
        /// Allocated only for preparation streams. It stores the payload after the prefix, up to 2
        /// KiB.
        /// </summary>
        private readonly byte[] prep;
        /// <summary>
        /// A strict decoder used only to validate UTF-8, including sequences split across blocks.
        /// The decoded chars are discarded.
        /// </summary>
        private readonly Decoder decoder = new UTF8Encoding(false, true).GetDecoder();
        private readonly object gate = new();
        public readonly Task Completion;
        private int retainedCount, frameLength, prepLength, prepCount;
        private bool lineTooLong, prepLine, invalid, installRequested, cleanupBound;
        private long consumed, discarded;
        private int blockPeak, decoderPeak, framePeak;

        public EvnolioDirectUpdateDiagnostics(Stream source, bool preparation)
        {
            input = source;
            if (preparation) prep = new byte[2 * 1024];
            // Reading starts at once on the thread pool. Completion finishes even when reading
            // fails, because Read catches every exception.
            Completion = Task.Run(Read);
        }

        /// <summary>
        /// Any output past 64 KiB counts as an error, as do invalid UTF-8 and read failures.
        /// </summary>
        public bool Error { get { lock (gate) return invalid || consumed > retained.Length; } }
        public bool InstallRequested { get { lock (gate) return installRequested; } }
        public bool CleanupBound { get { lock (gate) return cleanupBound; } }
        public long Consumed { get { lock (gate) return consumed; } }
        public long Discarded { get { lock (gate) return discarded; } }
        public int Retained { get { lock (gate) return retainedCount; } }
        public int BlockPeak { get { lock (gate) return blockPeak; } }
        public int DecoderPeak { get { lock (gate) return decoderPeak; } }
        public int FramePeak { get { lock (gate) return framePeak; } }
        public int QueuePeak { get { return 0; } }
        public int ExplicitBufferBytes { get { return 78854 + (prep == null ? 0 : prep.Length); } }
        /// <summary>
        /// Saturates instead of overflowing: adding 5 to long.MaxValue - 2 returns long.MaxValue.
        /// </summary>
        private static long Add(long value, long count) { return value > long.MaxValue - count ? long.MaxValue : value + count; }
        private void Read()
        {
            try
            {
                int count;
                while ((count = input.Read(block, 0, block.Length)) > 0)
                {
                    lock (gate)
                    {
                        consumed = Add(consumed, count);
                        if (count > blockPeak) blockPeak = count;
                        // For example, with 63,000 bytes retained and count 4096, keep is 2,536
                        // and discarded grows by 1,560.
                        int keep = Math.Min(count, retained.Length - retainedCount);
                        Buffer.BlockCopy(block, 0, retained, retainedCount, keep);
                        retainedCount += keep;
                        discarded = Add(discarded, count - keep);
                        try { int chars = decoder.GetChars(block, 0, count, decoded, 0); if (chars > decoderPeak) decoderPeak = chars; }
                        catch (DecoderFallbackException) { invalid = true; decoder.Reset(); }
                        for (int index = 0; index < count; index++) FrameByte(block[index]);
                    }
                }
                lock (gate)
                {
                    // The final flush call raises on a trailing incomplete UTF-8 sequence left at
                    // EOF.
                    try { int chars = decoder.GetChars(block, 0, 0, decoded, 0, true); if (chars > decoderPeak) decoderPeak = chars; }
                    catch (DecoderFallbackException) { invalid = true; }
                }
            }
            catch
            {
                lock (gate) invalid = true;
            }
        }

        /// <summary>
        /// Compares the current line byte by byte with ASCII text, ignoring one trailing CR. A line
        /// that overflowed the frame never matches.
        /// </summary>
        private bool Exact(string text)
        {
            int end = frameLength;
            if (end > 0 && frame[end - 1] == 13) end--;
            if (lineTooLong || end != text.Length) return false;
            for (int index = 0; index < end; index++) if (frame[index] != (byte)text[index]) return false;
            return true;
        }

        private void FrameByte(byte value)
        {
            if (value == 10)
            {
                if (prepLine)
                {
                    // A non-empty line with its terminator completes preparation
                    // immediately.  An empty, malformed, repeated or oversized
                    // line poisons the result.  The reader keeps consuming to EOF.
                    if (!lineTooLong && prepLength > 0 && prep != null) prepCount++; else invalid = true;
                }
                else
                {
                    // Markers count only as the whole line, so "EVNOLIO_DU_INSTALL extra" sets
                    // nothing.
                    if (Exact("EVNOLIO_DU_INSTALL")) installRequested = true;
                    if (Exact("EVNOLIO_CLEANUP_BOUND")) cleanupBound = true;
                }
                // Every LF resets line state, including after a preparation line.
                frameLength = 0; lineTooLong = false; prepLine = false;
                return;
            }
            // After the prefix, bytes go to prep instead of frame, and overflow marks the line as
            // too long.
            if (prepLine)
            {
                if (prepLength < prep.Length && !lineTooLong) prep[prepLength++] = value;
                else lineTooLong = true;
                return;
            }
            if (frameLength < frame.Length)
            {
                frame[frameLength++] = value;
                if (frameLength > framePeak) framePeak = frameLength;
            }
            else lineTooLong = true;
            // Fires when the frame holds exactly the 13-byte prefix. A second preparation line
            // marks the stream invalid and poisons that line.
            if (prep != null && frameLength == 13 && Exact("EVNOLIO_PREP=")) { if (prepCount != 0) { invalid = true; lineTooLong = true; } prepLine = true; prepLength = 0; }
        }

        /// <summary>
        /// Valid only after the reader finishes. It needs no error, exactly one preparation line
        /// and a non-empty payload. For "EVNOLIO_PREP=ok\r\n", prep holds "ok\r" and "ok" is
        /// returned.
        /// </summary>
        public string PreparationResult()
        {
            if (!Completion.IsCompleted) throw new IOException("Preparation reader incomplete");
            lock (gate)
            {
                if (Error || prepCount != 1 || prepLength == 0 || prep == null) throw new IOException("Ungueltiges Pruefresultat.");
                int length = prepLength; if (length > 0 && prep[length - 1] == 13) length--;
                return new UTF8Encoding(false, true).GetString(prep, 0, length);
            }
        }
        public string Summary()
        {
            // Takes one snapshot under the lock; reading Error re-enters the same lock.
            lock (gate) return "consumed=" + consumed + " retained=" + retainedCount + " discarded=" + discarded + " blockPeak=" + blockPeak + " decoderCharsPeak=" + decoderPeak + " framePeak=" + framePeak + " queuePeak=0 explicitBufferBytes=" + ExplicitBufferBytes + " error=" + Error;
        }
        /// <summary>
        /// Writes only the retained prefix, at most 64 KiB, under the lock so a running reader
        /// cannot change it mid-write.
        /// </summary>
        public void WriteTo(Stream destination) { lock (gate) destination.Write(retained, 0, retainedCount); }
    }
}
