/*
 * Process look-ups for the lock engines: the process behind a file-system request, and how it was
 * started (its command line and parent). On Windows through ntdll's process information; on Linux
 * through /proc.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace DokanFS
{
    public static class WindowsHelper
    {
        /// <summary>
        /// These are the information classes passed to NtQueryInformationProcess: the
        /// basic-information block, which holds the parent id, and the command line.
        /// </summary>
        private const int ProcessBasicInformation = 0;
        private const int ProcessCommandLineInformation = 60;

        /// <summary>
        /// The sequential layout of six pointer-sized fields lets the marshaller fill them at the
        /// native offsets. InheritedFromUniqueProcessId holds the parent's id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct PROCESS_BASIC_INFORMATION
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        /// <summary>
        /// This overload takes the fixed-size struct by reference. The next one takes a raw buffer
        /// for the variable-length command line.
        /// </summary>
        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref PROCESS_BASIC_INFORMATION processInformation, int processInformationLength, out int returnLength);

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, IntPtr processInformation, int processInformationLength, out int returnLength);

        /// <summary>
        /// The running process with that id, or null.
        /// </summary>
        public static Process GetProcess(int processId)
        {
            // Zero and negative ids are turned away without a lookup.
            if (processId <= 0)
            {
                return null;
            }
            try
            {
                // GetProcessById throws for an id with no running process, which the catch turns
                // into null. The caller owns the returned Process and should dispose it.
                return Process.GetProcessById(processId);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The command line and the parent process id of a running process.
        /// </summary>
        public static bool TryGetProcessLaunchContext(int processId, out string commandLine, out int parentProcessId)
        {
            // Defaults are set first so the outs are assigned on every path. A false result may
            // still carry a parent id that was already read.
            commandLine = "";
            parentProcessId = 0;
            try
            {
                if (OperatingSystem.IsWindows())
                {
                    using (var process = Process.GetProcessById(processId))
                    {
                        var pbi = new PROCESS_BASIC_INFORMATION();
                        // A nonzero NTSTATUS means the query failed, so the method returns before
                        // reading the struct.
                        if (NtQueryInformationProcess(process.Handle, ProcessBasicInformation, ref pbi, Marshal.SizeOf(pbi), out _) != 0)
                        {
                            return false;
                        }
                        parentProcessId = pbi.InheritedFromUniqueProcessId.ToInt32();
                        // This is a size probe with a zero-length buffer. Its status is ignored
                        // and only the required size is used.
                        NtQueryInformationProcess(process.Handle, ProcessCommandLineInformation, IntPtr.Zero, 0, out int size);
                        // A size of zero leaves the command line empty but still returns true,
                        // because the parent id was read.
                        if (size > 0)
                        {
                            IntPtr buffer = Marshal.AllocHGlobal(size);
                            try
                            {
                                // UNICODE_STRING { ushort Length; ushort MaximumLength; PWSTR Buffer; }
                                if (NtQueryInformationProcess(process.Handle, ProcessCommandLineInformation, buffer, size, out _) == 0)
                                {
                                    // The Buffer pointer sits at offset IntPtr.Size, after the two
                                    // ushorts padded to pointer alignment. Length counts bytes, so
                                    // 40 bytes become 20 UTF-16 chars.
                                    commandLine = Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, IntPtr.Size), Marshal.ReadInt16(buffer) / 2);
                                }
                            }
                            finally
                            {
                                // Runs even if the read throws, so the unmanaged buffer is never
                                // kept.
                                Marshal.FreeHGlobal(buffer);
                            }
                        }
                        return true;
                    }
                }

                string proc = Path.Combine("/proc", processId.ToString());
                // stat: "pid (comm) state ppid ..."; comm may hold spaces, so read after the last ')'.
                string stat = File.ReadAllText(Path.Combine(proc, "stat"));
                // Skipping ") " leaves the state field first. For "123 (my app) S 45 ...", fields
                // become ["S","45",...], and fields[1] gives parent 45.
                string[] fields = stat.Substring(stat.LastIndexOf(')') + 2).Split(' ');
                parentProcessId = int.Parse(fields[1]);
                // cmdline separates arguments with NUL characters. For example, "a\0b\0" becomes
                // "a b".
                commandLine = File.ReadAllText(Path.Combine(proc, "cmdline")).Replace('\0', ' ').Trim();
                return true;
            }
            catch (Exception)
            {
                // A missing /proc entry, denied access or a parse error all end here as false.
                return false;
            }
        }
    }
}
