/*
 * Positioned I/O on a file handle for the storage providers: move the handle's file pointer, then
 * read or write at it straight into or out of a native buffer. kernel32 on Windows; the same calls
 * of libc (lseek/read/write on the descriptor) elsewhere. Failures throw Win32Exception.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace DokanNetMirror
{
    /// <summary>
    /// These extension methods on SafeFileHandle take the caller's native buffer and byte count.
    /// The caller owns the buffer and keeps it valid for the call.
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// SetLastError lets the parameterless Win32Exception pick up the Win32 error code after a
        /// failed call.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetFilePointerEx(SafeFileHandle hFile, long liDistanceToMove, out long lpNewFilePointer, SeekOrigin dwMoveMethod);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ReadFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToRead, out int lpNumberOfBytesRead, IntPtr lpOverlapped);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WriteFile(SafeFileHandle hFile, IntPtr lpBuffer, uint nNumberOfBytesToWrite, out int lpNumberOfBytesWritten, IntPtr lpOverlapped);

        /// <summary>
        /// The libc read and write return ssize_t, which is marshalled as IntPtr and is negative on
        /// failure, with errno saved.
        /// </summary>
        [DllImport("libc", EntryPoint = "lseek", SetLastError = true)]
        private static extern long lseek(int fd, long offset, int whence);

        [DllImport("libc", EntryPoint = "read", SetLastError = true)]
        private static extern IntPtr read(int fd, IntPtr buf, UIntPtr count);

        [DllImport("libc", EntryPoint = "write", SetLastError = true)]
        private static extern IntPtr write(int fd, IntPtr buf, UIntPtr count);

        /// <summary>
        /// Returns the new absolute position. SeekOrigin's values 0, 1 and 2 match both the Windows
        /// move methods and lseek's whence values, so origin is passed through as is.
        /// </summary>
        public static long SetFilePointer(this SafeFileHandle handle, long offset, SeekOrigin origin = SeekOrigin.Begin)
        {
            if (OperatingSystem.IsWindows())
            {
                if (!SetFilePointerEx(handle, offset, out long newPosition, origin))
                {
                    throw new Win32Exception();
                }
                return newPosition;
            }
            long position = lseek(Descriptor(handle), offset, (int)origin);
            if (position < 0)
            {
                // GetLastPInvokeError returns the errno captured because the import sets
                // SetLastError.
                throw new Win32Exception(Marshal.GetLastPInvokeError());
            }
            return position;
        }

        /// <summary>
        /// On Windows a single ReadFile may return fewer bytes than count.
        /// </summary>
        public static void ReadFile(this SafeFileHandle handle, IntPtr buffer, uint count, out int bytesRead)
        {
            if (OperatingSystem.IsWindows())
            {
                if (!ReadFile(handle, buffer, count, out bytesRead, IntPtr.Zero))
                {
                    throw new Win32Exception();
                }
                return;
            }
            bytesRead = 0;
            // read may return fewer bytes than asked. For example, with count 8192 and a first
            // read of 4096, the next call asks for 4096 more at buffer + 4096.
            while (bytesRead < count)
            {
                long n = (long)read(Descriptor(handle), buffer + bytesRead, (UIntPtr)(count - (uint)bytesRead));
                if (n < 0)
                {
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                }
                // Zero means end of file. A bytesRead below count tells the caller the file was
                // shorter.
                if (n == 0)
                {
                    break;
                }
                bytesRead += (int)n;
            }
        }

        public static void WriteFile(this SafeFileHandle handle, IntPtr buffer, uint count, out int bytesWritten)
        {
            if (OperatingSystem.IsWindows())
            {
                if (!WriteFile(handle, buffer, count, out bytesWritten, IntPtr.Zero))
                {
                    throw new Win32Exception();
                }
                return;
            }
            bytesWritten = 0;
            // Partial writes repeat from the first unwritten byte until count bytes are written.
            while (bytesWritten < count)
            {
                long n = (long)write(Descriptor(handle), buffer + bytesWritten, (UIntPtr)(count - (uint)bytesWritten));
                if (n < 0)
                {
                    throw new Win32Exception(Marshal.GetLastPInvokeError());
                }
                bytesWritten += (int)n;
            }
        }

        /// <summary>
        /// On Unix the handle's value is the file descriptor itself.
        /// </summary>
        private static int Descriptor(SafeFileHandle handle)
        {
            return (int)handle.DangerousGetHandle();
        }
    }
}
