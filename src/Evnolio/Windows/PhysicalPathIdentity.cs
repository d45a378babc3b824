/*
 * Opens files and folders by handle, refuses anything that is itself a link or other reparse
 * point, and reports the real path Windows gives for the open handle. RuntimeLease wraps the open
 * handles so their targets stay held while in use, answers Path from a handle's current final
 * path, and closes what it owns in reverse order. OpenOrCreateStableDirectoryChain builds a folder
 * chain one name at a time relative to the previous folder's handle, checking that each step stays
 * under an approved root. ContentEquals compares a leased file's bytes with an expected array.
 * ResolvePotential and IsSameOrDescendantPotential map paths that may not exist yet onto resolved
 * existing ancestors.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Evnolio.Windows
{
    public static class PhysicalPathIdentity
    {
        /// <summary>
        /// Access, share, disposition, option and attribute flags for CreateFile and NtCreateFile;
        /// OpenExisting and FileOpenIf share the value 3 but feed different calls, the first
        /// CreateFile's disposition and the second NtCreateFile's.
        /// </summary>
        private const uint FileReadAttributes = 0x00000080;
        private const uint GenericRead = 0x80000000;
        private const uint Delete = 0x00010000;
        private const uint FileShareRead = 0x00000001;
        private const uint FileShareWrite = 0x00000002;
        private const uint FileShareDelete = 0x00000004;
        private const uint OpenExisting = 3;
        private const uint Synchronize = 0x00100000;
        private const uint FileOpenIf = 3;
        private const uint FileDirectoryFile = 0x00000001;
        private const uint FileSynchronousIoNonAlert = 0x00000020;
        private const uint ObjectCaseInsensitive = 0x00000040;
        private const uint ObjectDontReparse = 0x00001000;
        private const uint FileFlagBackupSemantics = 0x02000000;
        private const uint FileFlagOpenReparsePoint = 0x00200000;
        private const uint FileAttributeDirectory = 0x00000010;
        private const uint FileAttributeReparsePoint = 0x00000400;

        /// <summary>
        /// Field order and types follow the native record that GetFileInformationByHandle fills, so
        /// reordering or resizing a field shifts every later one; only FileAttributes and the two
        /// size halves are read here.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ByHandleFileInformation
        {
            public uint FileAttributes;
            public System.Runtime.InteropServices.ComTypes.FILETIME CreationTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastAccessTime;
            public System.Runtime.InteropServices.ComTypes.FILETIME LastWriteTime;
            public uint VolumeSerialNumber;
            public uint FileSizeHigh;
            public uint FileSizeLow;
            public uint NumberOfLinks;
            public uint FileIndexHigh;
            public uint FileIndexLow;
        }

        /// <summary>
        /// Filled by GetFileInformationByHandleEx; a nonzero ReparseTag marks a reparse point and
        /// is checked along with the attribute bit.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct FileAttributeTagInformation
        {
            public uint FileAttributes;
            public uint ReparseTag;
        }

        /// <summary>
        /// Receives NtCreateFile's completion record; its contents are not examined, and the
        /// returned status code is used instead.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct IoStatusBlock
        {
            public IntPtr Status;
            public IntPtr Information;
        }

        /// <summary>
        /// Counted UTF-16 name in the form NtCreateFile expects: Length and MaximumLength are in
        /// bytes, not characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct UnicodeString
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        /// <summary>
        /// Length must hold the struct's own size; RootDirectory makes ObjectName relative to an
        /// already open folder handle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ObjectAttributes
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public uint Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFile(
            string fileName,
            uint desiredAccess,
            uint shareMode,
            IntPtr securityAttributes,
            uint creationDisposition,
            uint flagsAndAttributes,
            IntPtr templateFile);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetFinalPathNameByHandle(
            SafeFileHandle file,
            StringBuilder filePath,
            uint filePathLength,
            uint flags);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandle(
            SafeFileHandle file,
            out ByHandleFileInformation information);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool ReadFile(
            SafeFileHandle file,
            byte[] buffer,
            int bytesToRead,
            out int bytesRead,
            IntPtr overlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetFileInformationByHandleEx(
            SafeFileHandle file,
            int informationClass,
            out FileAttributeTagInformation information,
            uint bufferSize);

        [DllImport("ntdll.dll")]
        private static extern int NtCreateFile(
            out IntPtr fileHandle,
            uint desiredAccess,
            ref ObjectAttributes objectAttributes,
            out IoStatusBlock ioStatusBlock,
            IntPtr allocationSize,
            uint fileAttributes,
            uint shareAccess,
            uint createDisposition,
            uint createOptions,
            IntPtr eaBuffer,
            uint eaLength);

        [DllImport("ntdll.dll")]
        private static extern uint RtlNtStatusToDosError(int status);

        /// <summary>
        /// Holds one or more disposables and answers a path; each constructor fixes where Path and
        /// StableHandle come from. The has-flags record which fields are real, while fields without
        /// a source hold a non-owning zero handle or this lease itself, so no field is null. Only
        /// the first two constructors own a path handle, and only the length constructor exposes
        /// ReadableFile.
        /// </summary>
        public sealed class RuntimeLease : IDisposable
        {
            private readonly IDisposable[] resources;
            private readonly string path;
            private readonly SafeFileHandle pathHandle;
            private readonly bool hasPathHandle;
            private readonly RuntimeLease pathSource;
            private readonly bool hasPathSource;
            private readonly SafeFileHandle readableFile;
            private readonly bool hasReadableFile;
            private readonly long length;

            /// <summary>
            /// Directory lease: the handle is owned and serves Path and StableHandle, but
            /// ReadableFile throws.
            /// </summary>
            internal RuntimeLease(SafeFileHandle handle, string path)
            {
                resources = new IDisposable[] { handle };
                this.path = path;
                pathHandle = handle;
                hasPathHandle = true;
                pathSource = this;
                hasPathSource = false;
                readableFile = new SafeFileHandle(IntPtr.Zero, ownsHandle: false);
                hasReadableFile = false;
                length = 0;
            }

            /// <summary>
            /// File lease: one handle serves Path and reads, and length is the size captured at
            /// open time.
            /// </summary>
            internal RuntimeLease(SafeFileHandle handle, string path, long length)
            {
                resources = new IDisposable[] { handle };
                this.path = path;
                pathHandle = handle;
                hasPathHandle = true;
                pathSource = this;
                hasPathSource = false;
                readableFile = handle;
                hasReadableFile = true;
                this.length = length;
            }

            /// <summary>
            /// Composite with a fixed path string; it owns the given resources but has no handle,
            /// so StableHandle throws.
            /// </summary>
            internal RuntimeLease(string path, params IDisposable[] resources)
            {
                this.resources = resources;
                this.path = path;
                pathHandle = new SafeFileHandle(IntPtr.Zero, ownsHandle: false);
                hasPathHandle = false;
                pathSource = this;
                hasPathSource = false;
                readableFile = new SafeFileHandle(IntPtr.Zero, ownsHandle: false);
                hasReadableFile = false;
                length = 0;
            }

            /// <summary>
            /// Composite that takes Path and StableHandle from pathSource while owning resources;
            /// in OpenOrCreateStableDirectoryChain pathSource is also the last entry of resources.
            /// </summary>
            internal RuntimeLease(RuntimeLease pathSource, params IDisposable[] resources)
            {
                this.resources = resources;
                path = pathSource.Path;
                pathHandle = new SafeFileHandle(IntPtr.Zero, ownsHandle: false);
                hasPathHandle = false;
                this.pathSource = pathSource;
                hasPathSource = true;
                readableFile = new SafeFileHandle(IntPtr.Zero, ownsHandle: false);
                hasReadableFile = false;
                length = 0;
            }

            /// <summary>
            /// Precedence is delegate, then handle, then stored string. With a handle, the final
            /// path is queried on every read, so a moved folder reports its new location and the
            /// getter can throw Win32Exception.
            /// </summary>
            public string Path
            {
                get
                {
                    if (hasPathSource)
                    {
                        return pathSource.Path;
                    }

                    if (hasPathHandle)
                    {
                        return ResolveHandlePath(pathHandle);
                    }

                    return path;
                }
            }

            internal SafeFileHandle ReadableFile
            {
                get
                {
                    if (!hasReadableFile)
                    {
                        throw new InvalidOperationException("Die Lease ist keine lesbare Datei.");
                    }

                    return readableFile;
                }
            }

            internal long Length
            {
                get
                {
                    return length;
                }
            }

            /// <summary>
            /// Follows pathSource links until it reaches a lease with its own handle; relative
            /// opens use this handle as their root directory.
            /// </summary>
            internal SafeFileHandle StableHandle
            {
                get
                {
                    if (hasPathSource)
                    {
                        return pathSource.StableHandle;
                    }

                    if (!hasPathHandle)
                    {
                        throw new InvalidOperationException("Die Lease besitzt keinen stabilen Pfad-Handle.");
                    }

                    return pathHandle;
                }
            }

            /// <summary>
            /// Last to first, so children opened under a parent close before that parent.
            /// </summary>
            public void Dispose()
            {
                for (var index = resources.Length - 1; index >= 0; --index)
                {
                    resources[index].Dispose();
                }
            }
        }

        /// <summary>
        /// The result owns the given leases, which it disposes last to first, and it reports the
        /// fixed path string.
        /// </summary>
        public static RuntimeLease CombineStableDirectories(
            string path,
            params RuntimeLease[] leases)
        {
            return new RuntimeLease(path, leases);
        }

        /// <summary>
        /// The result has the same ownership as the path overload, but Path and StableHandle follow
        /// pathSource.
        /// </summary>
        public static RuntimeLease CombineStableDirectories(
            RuntimeLease pathSource,
            params RuntimeLease[] leases)
        {
            if (pathSource == null)
            {
                throw new ArgumentNullException("pathSource");
            }

            return new RuntimeLease(pathSource, leases);
        }

        /// <summary>
        /// approvedRoot is not disposed here or by the result; the result owns only the segment
        /// handles this call opens.
        /// </summary>
        public static RuntimeLease OpenOrCreateStableDirectoryChain(
            RuntimeLease approvedRoot,
            params string[] segments)
        {
            if (approvedRoot == null)
            {
                throw new ArgumentNullException("approvedRoot");
            }

            if (segments == null || segments.Length == 0)
            {
                throw new ArgumentException(
                    "Die stabile Verzeichniskette darf nicht leer sein.",
                    "segments");
            }

            // The root path is read once, and every step is confined to it. Example: root C:\Data
            // with segments "app" and "cache" expects C:\Data\app, then C:\Data\app\cache; the
            // result's Path and StableHandle come from the cache handle, and disposal closes
            // cache, then app.
            var approvedRootPath = approvedRoot.Path;
            var parent = approvedRoot;
            var acquiredSegments = new List<RuntimeLease>();

            try
            {
                foreach (var segment in segments)
                {
                    ValidateSinglePathSegment(segment);
                    // The expected path is built from the parent's current resolved path, so this
                    // also throws if the parent has moved outside the root.
                    var expectedPath = System.IO.Path.Combine(
                        GetStablePathWithin(parent, approvedRootPath),
                        segment);
                    var child = OpenOrCreateStableChildDirectory(parent, segment);

                    try
                    {
                        // Comparing the child's real path with the path built from the parent
                        // catches a child that resolves elsewhere, such as after the parent moved
                        // between the two reads; case is ignored to match the case-insensitive
                        // open.
                        var resolvedPath = GetStablePathWithin(child, approvedRootPath);
                        var normalizedExpectedPath = Normalize(expectedPath);

                        if (!resolvedPath.Equals(
                            normalizedExpectedPath,
                            StringComparison.OrdinalIgnoreCase))
                        {
                            throw new IOException(
                                "Ein Runtime-Vorfahre wurde waehrend der Erstellung umgeleitet.");
                        }

                        // Added only after the check, so a rejected child is closed once by the
                        // inner catch and never again by the outer one.
                        acquiredSegments.Add(child);
                        parent = child;
                    }
                    catch
                    {
                        child.Dispose();
                        throw;
                    }
                }

                return new RuntimeLease(parent, acquiredSegments.ToArray());
            }
            catch
            {
                // Releases the segments opened so far, deepest first, before rethrowing; the root
                // stays open.
                for (var index = acquiredSegments.Count - 1; index >= 0; --index)
                {
                    acquiredSegments[index].Dispose();
                }

                throw;
            }
        }

        /// <summary>
        /// Returns the lease's normalized path if it equals the root or lies below it, and throws
        /// IOException otherwise. A separator is appended before the prefix test, so C:\Data2\x
        /// fails for root C:\Data while C:\Data\x passes; case is ignored.
        /// </summary>
        public static string GetStablePathWithin(RuntimeLease lease, string approvedRootPath)
        {
            if (lease == null)
            {
                throw new ArgumentNullException("lease");
            }

            var normalizedPath = Normalize(lease.Path);
            var normalizedRoot = Normalize(approvedRootPath);

            if (!normalizedPath.Equals(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                var prefix = normalizedRoot.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                if (!normalizedPath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                {
                    throw new IOException(
                        "Der stabile Runtime-Pfad liegt ausserhalb des freigegebenen Storage-Pfads.");
                }
            }

            return normalizedPath;
        }

        /// <summary>
        /// Accepts exactly one name component: blank names, "." and "..", either separator, and any
        /// text that Path.GetFileName would shorten all throw, so a segment cannot move up a level
        /// or span more than one folder.
        /// </summary>
        private static void ValidateSinglePathSegment(string segment)
        {
            if (string.IsNullOrWhiteSpace(segment)
                || segment == "."
                || segment == ".."
                || !string.Equals(System.IO.Path.GetFileName(segment), segment, StringComparison.Ordinal)
                || segment.IndexOf(System.IO.Path.DirectorySeparatorChar) >= 0
                || segment.IndexOf(System.IO.Path.AltDirectorySeparatorChar) >= 0)
            {
                throw new IOException("Ein Runtime-Pfadsegment ist ungueltig.");
            }
        }

        /// <summary>
        /// Opens the named folder relative to the parent's handle, creating it if absent, and
        /// returns a lease once it is confirmed to be a plain directory. The three unmanaged values
        /// start at zero, so the finally block frees only what was allocated.
        /// </summary>
        private static RuntimeLease OpenOrCreateStableChildDirectory(
            RuntimeLease parent,
            string segment)
        {
            IntPtr rawName = IntPtr.Zero;
            IntPtr objectName = IntPtr.Zero;
            IntPtr rawHandle = IntPtr.Zero;

            try
            {
                rawName = Marshal.StringToHGlobalUni(segment);
                // Lengths count UTF-16 bytes: "logs" gives Length 8 and MaximumLength 10 with the
                // terminator. The checked casts throw OverflowException for names longer than
                // 32766 characters.
                var unicodeName = new UnicodeString
                {
                    Length = checked((ushort)(segment.Length * 2)),
                    MaximumLength = checked((ushort)((segment.Length + 1) * 2)),
                    Buffer = rawName
                };
                objectName = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(UnicodeString)));
                Marshal.StructureToPtr(unicodeName, objectName, fDeleteOld: false);

                // DangerousGetHandle lends the parent's raw handle without a reference, so the
                // parent must not be disposed before NtCreateFile returns. ObjectDontReparse makes
                // the lookup fail instead of following a reparse point.
                var objectAttributes = new ObjectAttributes
                {
                    Length = Marshal.SizeOf(typeof(ObjectAttributes)),
                    RootDirectory = parent.StableHandle.DangerousGetHandle(),
                    ObjectName = objectName,
                    Attributes = ObjectCaseInsensitive | ObjectDontReparse
                };
                IoStatusBlock ioStatus;
                // FileOpenIf opens an existing folder or creates one, and FileDirectoryFile limits
                // the result to directories. FileSynchronousIoNonAlert needs the Synchronize
                // access requested with it. Leaving out FileShareDelete makes other opens that
                // request delete access fail while this handle is held.
                var status = NtCreateFile(
                    out rawHandle,
                    FileReadAttributes | Delete | Synchronize,
                    ref objectAttributes,
                    out ioStatus,
                    IntPtr.Zero,
                    0,
                    FileShareRead | FileShareWrite,
                    FileOpenIf,
                    FileDirectoryFile | FileFlagOpenReparsePoint | FileSynchronousIoNonAlert,
                    IntPtr.Zero,
                    0);

                // A negative NTSTATUS means failure; it is mapped to a Win32 code, so callers get
                // the same Win32Exception as on the CreateFile paths.
                if (status < 0)
                {
                    throw new Win32Exception(unchecked((int)RtlNtStatusToDosError(status)));
                }

                var handle = new SafeFileHandle(rawHandle, ownsHandle: true);
                // Cleared once the SafeFileHandle owns the handle, so the finally block does not
                // close it a second time.
                rawHandle = IntPtr.Zero;

                try
                {
                    FileAttributeTagInformation attributes;
                    // Fills the attribute-and-tag struct that both the directory check and the
                    // reparse checks below read.
                    if (!GetFileInformationByHandleEx(
                        handle,
                        informationClass: 9,
                        out attributes,
                        (uint)Marshal.SizeOf(typeof(FileAttributeTagInformation))))
                    {
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    }

                    if ((attributes.FileAttributes & FileAttributeDirectory) == 0)
                    {
                        throw new IOException("Der stabile Runtime-Vorfahre ist kein Verzeichnis.");
                    }

                    // Either the reparse attribute or any nonzero tag rejects the folder, which
                    // also covers a link that already existed under that name.
                    if ((attributes.FileAttributes & FileAttributeReparsePoint) != 0
                        || attributes.ReparseTag != 0)
                    {
                        throw new IOException("Der stabile Runtime-Vorfahre darf kein Reparse Point sein.");
                    }

                    return new RuntimeLease(handle, ResolveHandlePath(handle));
                }
                catch
                {
                    handle.Dispose();
                    throw;
                }
            }
            finally
            {
                // Closes the raw handle only if it was never wrapped, skipping zero and the
                // invalid value -1.
                if (rawHandle != IntPtr.Zero && rawHandle != new IntPtr(-1))
                {
                    new SafeFileHandle(rawHandle, ownsHandle: true).Dispose();
                }

                if (objectName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(objectName);
                }

                if (rawName != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(rawName);
                }
            }
        }

        /// <summary>
        /// Opens an existing folder with read access and read sharing only, so while the lease
        /// lives, other opens requesting write or delete access fail. FileFlagBackupSemantics is
        /// needed to get a directory handle, and FileFlagOpenReparsePoint opens a link itself
        /// rather than its target, so the attribute check can see the link.
        /// </summary>
        public static RuntimeLease OpenStableDirectory(string path)
        {
            var handle = CreateFile(
                path,
                GenericRead,
                FileShareRead,
                IntPtr.Zero,
                OpenExisting,
                FileFlagBackupSemantics | FileFlagOpenReparsePoint,
                IntPtr.Zero);
            // The error code is read before Dispose, so no later call can overwrite it.
            if (handle.IsInvalid)
            {
                var error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }

            try
            {
                ByHandleFileInformation information;
                if (!GetFileInformationByHandle(handle, out information))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                if ((information.FileAttributes & FileAttributeDirectory) == 0)
                {
                    throw new IOException("Der stabile Pfad ist kein Verzeichnis.");
                }

                if ((information.FileAttributes & FileAttributeReparsePoint) != 0)
                {
                    throw new IOException("Der stabile Pfad darf kein Reparse Point sein.");
                }

                // On success the handle moves into the lease; on any failure the catch below
                // closes it.
                return new RuntimeLease(handle, ResolveHandlePath(handle));
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Differs from OpenStableDirectory only in adding FileReadAttributes access and
        /// FileShareWrite, so other opens requesting write access still succeed while the lease is
        /// held.
        /// </summary>
        public static RuntimeLease OpenStableWritableDirectory(string path)
        {
            var handle = CreateFile(
                path,
                GenericRead | FileReadAttributes,
                FileShareRead | FileShareWrite,
                IntPtr.Zero,
                OpenExisting,
                FileFlagBackupSemantics | FileFlagOpenReparsePoint,
                IntPtr.Zero);
            if (handle.IsInvalid)
            {
                var error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }

            try
            {
                ByHandleFileInformation information;
                if (!GetFileInformationByHandle(handle, out information))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                if ((information.FileAttributes & FileAttributeDirectory) == 0)
                {
                    throw new IOException("Der stabile beschreibbare Pfad ist kein Verzeichnis.");
                }

                if ((information.FileAttributes & FileAttributeReparsePoint) != 0)
                {
                    throw new IOException("Der stabile beschreibbare Pfad darf kein Reparse Point sein.");
                }

                return new RuntimeLease(handle, ResolveHandlePath(handle));
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Opens an existing file for reading without backup semantics; the handle later serves as
        /// ReadableFile for ContentEquals.
        /// </summary>
        public static RuntimeLease OpenStableFile(string path)
        {
            var handle = CreateFile(
                path,
                GenericRead,
                FileShareRead,
                IntPtr.Zero,
                OpenExisting,
                FileFlagOpenReparsePoint,
                IntPtr.Zero);
            if (handle.IsInvalid)
            {
                var error = Marshal.GetLastWin32Error();
                handle.Dispose();
                throw new Win32Exception(error);
            }

            try
            {
                ByHandleFileInformation information;
                if (!GetFileInformationByHandle(handle, out information))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                if ((information.FileAttributes & FileAttributeDirectory) != 0)
                {
                    throw new IOException("Die stabile Payload-Identität ist ein Verzeichnis.");
                }

                if ((information.FileAttributes & FileAttributeReparsePoint) != 0)
                {
                    throw new IOException("Die stabile Payload-Identität darf kein Reparse Point sein.");
                }

                // The size is rebuilt from two 32-bit halves: high 1 and low 16 give 4294967312
                // bytes. It is captured once and not refreshed.
                var fileLength = (((long)information.FileSizeHigh) << 32)
                    | information.FileSizeLow;
                return new RuntimeLease(handle, ResolveHandlePath(handle), fileLength);
            }
            catch
            {
                handle.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns true only if the leased file holds exactly the expected bytes. Reading starts at
        /// the handle's current position and advances it, so the call expects the position left by
        /// OpenStableFile. A lease without ReadableFile throws InvalidOperationException.
        /// </summary>
        public static bool ContentEquals(RuntimeLease lease, byte[] expected)
        {
            if (lease.Length != expected.Length)
            {
                return false;
            }

            // A length over int.MaxValue cannot fit in one array, so it is reported as unequal.
            if (lease.Length > int.MaxValue)
            {
                return false;
            }

            var actual = new byte[(int)lease.Length];
            int bytesRead;
            // A single read covers the whole recorded length, and an empty file skips it; a short
            // read throws instead of returning false.
            if (actual.Length > 0
                && (!ReadFile(
                    lease.ReadableFile,
                    actual,
                    actual.Length,
                    out bytesRead,
                    IntPtr.Zero)
                || bytesRead != actual.Length))
            {
                throw new IOException("Die stabile Payload konnte nicht vollständig gelesen werden.");
            }

            // A further one-byte read must return zero bytes, which means end of file; any extra
            // byte means the file grew after its length was captured, so the result is false.
            var extraByte = new byte[1];
            int extraBytesRead;
            if (!ReadFile(
                lease.ReadableFile,
                extraByte,
                1,
                out extraBytesRead,
                IntPtr.Zero))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            if (extraBytesRead != 0)
            {
                return false;
            }

            // XOR differences are OR-ed over every byte, with no early exit at the first mismatch.
            var difference = 0;
            for (var index = 0; index < actual.Length; ++index)
            {
                difference |= actual[index] ^ expected[index];
            }

            return difference == 0;
        }

        /// <summary>
        /// Returns the final path of an existing file or folder and refuses a reparse point. The
        /// open requests only attribute access with full sharing, so it does not block other opens,
        /// and the handle is closed before returning.
        /// </summary>
        public static string ResolveExisting(string path)
        {
            using (var handle = CreateFile(
                path,
                FileReadAttributes,
                FileShareRead | FileShareWrite | FileShareDelete,
                IntPtr.Zero,
                OpenExisting,
                FileFlagBackupSemantics | FileFlagOpenReparsePoint,
                IntPtr.Zero))
            {
                if (handle.IsInvalid)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                ByHandleFileInformation information;
                if (!GetFileInformationByHandle(handle, out information))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }

                if ((information.FileAttributes & FileAttributeReparsePoint) != 0)
                {
                    throw new IOException("Der Pfad darf kein Reparse Point sein.");
                }

                return ResolveHandlePath(handle);
            }
        }

        /// <summary>
        /// Asks Windows for the handle's final path. If 512 characters are too few, the call
        /// returns the size it needs, and the query is retried with that size plus one.
        /// </summary>
        private static string ResolveHandlePath(SafeFileHandle handle)
        {
            var builder = new StringBuilder(512);
            var written = GetFinalPathNameByHandle(
                handle,
                builder,
                (uint)builder.Capacity,
                0);
            if (written == 0)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }

            if (written >= builder.Capacity)
            {
                builder.Capacity = (int)written + 1;
                written = GetFinalPathNameByHandle(handle, builder, (uint)builder.Capacity, 0);
                if (written == 0)
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                }
            }

            var value = builder.ToString();
            // Strips the long-path prefix: \\?\UNC\server\share becomes \\server\share, and
            // \\?\C:\Data becomes C:\Data, so results compare equal to ordinary paths.
            if (value.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase))
            {
                value = @"\\" + value.Substring(8);
            }
            else if (value.StartsWith(@"\\?\", StringComparison.OrdinalIgnoreCase))
            {
                value = value.Substring(4);
            }

            return Normalize(value);
        }

        /// <summary>
        /// Maps a path whose tail may not exist yet onto a resolved path. Example: for
        /// C:\Data\new\x where only C:\Data exists, x and then new are pushed, C:\Data is resolved
        /// by handle, and popping appends new, then x. An existing file is not a directory, so its
        /// name is also re-appended. Climbing to a root with no existing folder throws IOException.
        /// </summary>
        public static string ResolvePotential(string path)
        {
            var normalized = Normalize(path);
            var missingSegments = new Stack<string>();

            while (!Directory.Exists(normalized))
            {
                var segment = System.IO.Path.GetFileName(normalized);
                var parent = System.IO.Path.GetDirectoryName(normalized) ?? string.Empty;
                if (string.IsNullOrEmpty(segment)
                    || string.IsNullOrEmpty(parent)
                    || parent == normalized)
                {
                    throw new IOException(
                        "Der Pfad besitzt keinen aufloesbaren vorhandenen Vorfahren.");
                }

                missingSegments.Push(segment);
                normalized = parent;
            }

            var resolved = ResolveExisting(normalized);
            while (missingSegments.Count > 0)
            {
                resolved = System.IO.Path.Combine(resolved, missingSegments.Pop());
            }

            return Normalize(resolved);
        }

        /// <summary>
        /// Both paths go through ResolvePotential, and a separator is appended before the prefix
        /// test, so C:\Data2 is not inside C:\Data; case is ignored.
        /// </summary>
        public static bool IsSameOrDescendantPotential(string candidate, string root)
        {
            var candidateIdentity = ResolvePotential(candidate);
            var rootIdentity = ResolvePotential(root);

            return candidateIdentity.Equals(
                rootIdentity,
                StringComparison.OrdinalIgnoreCase)
                || candidateIdentity.StartsWith(
                    rootIdentity.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Makes the path absolute against the current directory and drops a trailing separator, so
        /// C:\Data\ and C:\Data compare equal; a root such as C:\ keeps its separator.
        /// </summary>
        private static string Normalize(string path)
        {
            return System.IO.Path.TrimEndingDirectorySeparator(System.IO.Path.GetFullPath(path));
        }
    }
}
