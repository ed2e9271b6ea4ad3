// Stand-in for Vanara.PInvoke.Kernel32, compiled into the overlay only off Windows: CreateFile opens the
// path read-only through libc's open (folders too) and hands back a SafeHFILE that owns the descriptor.
using System;
using System.Runtime.InteropServices;

namespace Vanara.PInvoke
{
    internal static class Kernel32
    {
        private const int O_RDONLY = 0;

        internal enum FileAccess : uint
        {
            GENERIC_READ = 0x80000000
        }

        internal static SafeHFILE CreateFile(
            string lpFileName,
            FileAccess dwDesiredAccess,
            System.IO.FileShare dwShareMode,
            SECURITY_ATTRIBUTES? lpSecurityAttributes,
            System.IO.FileMode dwCreationDisposition,
            FileFlagsAndAttributes dwFlagsAndAttributes,
            HFILE hTemplateFile)
        {
            // Ignores access, sharing, disposition and flags, all of which Windows' CreateFile
            // honours.
            return new SafeHFILE(open(lpFileName, O_RDONLY));
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int open(string pathname, int flags);

        [DllImport("libc", SetLastError = true)]
        private static extern int close(int fd);

        internal sealed class SafeHFILE : SafeHANDLE
        {
            internal SafeHFILE(int fd) : base(new IntPtr(fd), true)
            {
            }

            public static implicit operator HFILE(SafeHFILE file)
            {
                return new HFILE(file.handle);
            }

            protected override bool InternalReleaseHandle()
            {
                return close(handle.ToInt32()) == 0;
            }
        }
    }
}
