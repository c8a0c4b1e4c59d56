/*
 * Finds the process that started this one and exposes its name, id, executable path, file name and
 * session. On Windows the parent id comes from the basic information block that
 * NtQueryInformationProcess fills; elsewhere it comes from /proc/<pid>/stat. The lookup runs once,
 * in the static initializer, so a failure there surfaces on the first property read as a
 * TypeInitializationException.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace JalviTo
{
    /// <summary>
    /// The process that started this one: the host product, which Utils names, or the shell that
    /// started the standalone tool.
    /// </summary>
    static class ParentProcess
    {
        private static readonly Process parent_ = findParent();

        public static string ProcessName { get { return parent_.ProcessName; } }
        public static int ProcessId { get { return parent_.Id; } }
        public static string FullPath { get { return parent_.MainModule.FileName; } }
        public static string FileName { get { return Path.GetFileName(FullPath); } }
        public static int SessionId { get { return parent_.SessionId; } }

        private static Process findParent()
        {
            Process current = Process.GetCurrentProcess();
            int parentId;
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                ProcessBasicInformation info = new ProcessBasicInformation();
                int length;
                // Information class 0 asks for the basic information block, and
                // ProcessBasicInformation copies that block's layout field for field, so its size
                // must match what the call expects.
                NtQueryInformationProcess(current.Handle, 0, ref info, Marshal.SizeOf(info), out length);
                parentId = info.InheritedFromUniqueProcessId.ToInt32();
            }
            else
            {
                // /proc/<pid>/stat holds "pid (name) state ppid ..."; the name may hold spaces.
                string stat = File.ReadAllText("/proc/" + current.Id + "/stat");
                // Cutting after the last ')' skips a name that holds spaces or parentheses. For
                // example, "812 (my (x) tool) S 700 ..." becomes "S 700 ..." after the ')' and its
                // space, and field 1 of that is 700.
                parentId = Int32.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
            }
            // GetProcessById throws ArgumentException if the parent has already exited by now.
            return Process.GetProcessById(parentId);
        }

        /// <summary>
        /// Sequential layout keeps the fields in declaration order and pointer-sized, as in the
        /// native block. Only the last field is read, as the parent id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessBasicInformation
        {
            public IntPtr ExitStatus;
            public IntPtr PebBaseAddress;
            public IntPtr AffinityMask;
            public IntPtr BasePriority;
            public IntPtr UniqueProcessId;
            public IntPtr InheritedFromUniqueProcessId;
        }

        [DllImport("ntdll.dll")]
        private static extern int NtQueryInformationProcess(IntPtr processHandle, int processInformationClass, ref ProcessBasicInformation processInformation, int processInformationLength, out int returnLength);
    }
}
