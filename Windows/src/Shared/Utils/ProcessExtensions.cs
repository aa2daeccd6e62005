using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Windows.Shared.Utils
{
    /// <summary>
    /// Starts processes from the service in the session of the logged-on user (WTS + CreateProcessAsUser).
    /// </summary>
    public static class ProcessExtensions
    {
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        private const uint InvalidSessionId = 0xFFFFFFFF;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint CreateNewConsole = 0x00000010;
        private const uint CreateNoWindow = 0x08000000;
        private const uint StartfUseShowWindow = 0x00000001;
        private const short SwHide = 0;
        private const short SwShow = 5;
        private const uint Infinite = 0xFFFFFFFF;

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine, IntPtr processAttributes,
            IntPtr threadAttributes, bool inheritHandles, uint creationFlags, IntPtr environment, string currentDirectory,
            ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        [DllImport("kernel32.dll", EntryPoint = "TerminateProcess", SetLastError = true)]
        private static extern bool NativeTerminateProcess(IntPtr process, uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        public static ProcessInformation? StartProcessAsCurrentUser(this string appPath, string cmdLine, string workDir, bool visible = true)
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            if (sessionId == InvalidSessionId || !WTSQueryUserToken(sessionId, out var impersonationToken))
            {
                Log.Warn($"No user token for the active session '{sessionId}' (error {Marshal.GetLastWin32Error()})");
                return null;
            }

            var userToken = IntPtr.Zero;
            var environment = IntPtr.Zero;
            try
            {
                if (!DuplicateTokenEx(impersonationToken, 0, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out userToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");
                }

                if (!CreateEnvironmentBlock(out environment, userToken, false))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock failed");
                }

                var startupInfo = new StartupInfo
                {
                    cb = Marshal.SizeOf(typeof(StartupInfo)),
                    lpDesktop = @"winsta0\default",
                    dwFlags = StartfUseShowWindow,
                    wShowWindow = visible ? SwShow : SwHide
                };
                var creationFlags = CreateUnicodeEnvironment | (visible ? CreateNewConsole : CreateNoWindow);

                if (!CreateProcessAsUser(userToken, appPath, cmdLine, IntPtr.Zero, IntPtr.Zero, false, creationFlags, environment,
                        workDir, ref startupInfo, out var processInformation))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), $"CreateProcessAsUser failed for '{appPath}'");
                }

                CloseHandle(processInformation.hThread);
                Log.Debug($"Started '{appPath}{cmdLine}' as process {processInformation.dwProcessId} in session {sessionId}");
                return processInformation;
            }
            finally
            {
                CloseHandle(impersonationToken);
                if (userToken != IntPtr.Zero)
                {
                    CloseHandle(userToken);
                }

                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }
            }
        }

        public static void WaitForProcess(ProcessInformation? processInformation, int timeoutMs)
        {
            if (processInformation.HasValue)
            {
                WaitForSingleObject(processInformation.Value.hProcess, timeoutMs < 0 ? Infinite : (uint)timeoutMs);
                CloseHandle(processInformation.Value.hProcess);
            }
        }

        public static void TerminateProcess(this ProcessInformation? processInformation)
        {
            if (!processInformation.HasValue)
            {
                return;
            }

            NativeTerminateProcess(processInformation.Value.hProcess, 0);
            CloseHandle(processInformation.Value.hProcess);
        }

        public static Process GetProcess(this ProcessInformation? processInformation)
        {
            return Process.GetProcessById((int)processInformation.Value.dwProcessId);
        }
    }
}
