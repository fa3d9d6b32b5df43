using System;
using System.IO;
using System.Runtime.InteropServices;

namespace jalvaRio.Service
{
    /// <summary>
    /// Starts a program in a user's Windows session. The service runs in session 0, so it takes
    /// that session's user token; this needs Windows, and off Windows it throws.
    /// </summary>
    static class TrayHelper
    {
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct PROCESS_INFORMATION
        {
            public IntPtr hProcess, hThread;
            public int dwProcessId, dwThreadId;
        }

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(uint sessionId, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateProcessAsUser(IntPtr hToken, string lpApplicationName, string lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref STARTUPINFO lpStartupInfo, out PROCESS_INFORMATION lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        public static bool StartAppInSession(int sessionId, string exePath)
        {
            IntPtr token;
            // Fails when no user is logged on in that session, or when the caller lacks the
            // LocalSystem privilege this call needs.
            if (!WTSQueryUserToken((uint)sessionId, out token))
            {
                return false;
            }

            try
            {
                var si = new STARTUPINFO();
                // cb must hold the struct's size, or CreateProcessAsUser rejects the struct.
                si.cb = Marshal.SizeOf(si);
                // The interactive desktop, so the started program is visible to the user.
                si.lpDesktop = @"winsta0\default";

                PROCESS_INFORMATION pi;
                // The program gets no arguments and starts in its own folder. A null environment
                // gives it the service's environment, not the user's.
                if (!CreateProcessAsUser(token, exePath, null, IntPtr.Zero, IntPtr.Zero, false, 0, IntPtr.Zero, Path.GetDirectoryName(exePath), ref si, out pi))
                {
                    return false;
                }

                // Closing these handles does not end the process. True means only that the process
                // was started.
                CloseHandle(pi.hThread);
                CloseHandle(pi.hProcess);
                return true;
            }
            finally
            {
                // Runs on every path once a token was obtained; a failed query leaves no token to
                // close.
                CloseHandle(token);
            }
        }
    }
}
